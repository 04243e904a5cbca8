using System.Numerics;

namespace TabsBannerlord.Plugin
{
    /// <summary>Every glyph the interface draws; each has (or falls back from) a stroke entry in CampaignUi.IconArt.</summary>
    public enum UiIcon
    {
        Abandon, Agreement, Alert, Alley, Anvil, Army, Arrow, ArrowDown, ArrowUp, Athletics, Back, Ballista,
        Bandit, Basket, BatteringRam, Battle, Blocked, Book, Bookmark, Bow, Build, Building, Camp, Captive,
        Caravan, Cart, Castle, Catapult, Center, Chat, Check, Checklist, Chronicle, Circle, Clan, Clock,
        Close, Collapse, Companion, Compass, Crest, Crossbow, Crown, Culture, Diplomacy, Done, Drill, Dungeon,
        EncounterArmy, Engineering, Exile, Expand, Family, Fast, Flag, Food, FormationCircle, FormationColumn,
        FormationLine, FormationLoose, FormationScatter, FormationSquare, FormationWall, FormationWedge,
        Forward, Gate, Gold, GoodClay, GoodCotton, GoodDates, GoodFish, GoodFlax, GoodFur, GoodGrain,
        GoodGrapes, GoodHides, GoodMeat, GoodOlives, GoodOre, GoodSalt, GoodSilver, GoodTimber, GoodWool,
        Granary, GreatAxe, Growth, Health, Heart, Help, Heraldry, Hero, Hideout, Home, Horse, Info,
        Initiative, Javelin, Kingdom, KingdomEffect, Knight, Ladder, Leader, Leadership, List, Load, Lock,
        Lost, Map, Marker, Mask, Military, Minus, Monster, Moon, Morale, Move, Orders, Outfit, Palette, Party,
        Pause, Peace, Person, Play, Plus, Prisoners, Promote, Quartermaster, Quest, Raid, Ready, Recruit,
        Relations, Repair, Rest, Retreat, Ruins, Save, Scout, Search, Settings, Settlement, Settlements,
        Shield, Siege, SiegeTower, Skull, Smithing, Spark, Spear, Speed, Star, Stop, Study, Sun, Surgeon,
        Sword, Swords, Tactics, Taken, Time, ToggleOff, Town, Trade, Travel, Trebuchet, Turn, Upgrade,
        VassalLatin, Village, War, Warning, Wealth, Weapons
    }

    /// <summary>The screen CampaignUi.Draw switches on. The value feeds PanelMask.</summary>
    public enum UiScreen { Start, NewGame, Load, Map, Deployment, BattleHud, Developer, GameSettings, Mods, SandboxMaps }

    /// <summary>The kinds of paper a document is drawn on.</summary>
    public enum PaperKind { Note, Codex, Charter, Missive, Muster, Proclamation, Ledger }
}

namespace TabsBannerlord.Core.Audio
{
    /// <summary>The interface's short sounds.</summary>
    public enum UiSound { Click, Confirm, Deny, Accept, Hint, Close, Open }

    /// <summary>Which sound a change of open panels makes.</summary>
    public static class UiSounds
    {
        /// <summary>A panel opening (more bits) sounds Open, one closing sounds Close; no change is silent.</summary>
        public static UiSound? ForPanelChange(int before, int after) => before == after ? null
            : BitOperations.PopCount((uint)after) >= BitOperations.PopCount((uint)before) ? UiSound.Open : UiSound.Close;
    }
}
