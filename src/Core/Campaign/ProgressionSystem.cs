/*
 * Tracks hero growth in the campaign: hero XP maps to a level from 1 to 50, and skill practice
 * becomes whole skill points with a fractional carry. Party roles feed daily-capped practice into
 * that same skill path. GrantSkillExperience is the hub: role training and daily grants call it,
 * and it passes the XP it spent on skill levels to GrantHeroExperience. ApplyRoleTraining and
 * GrantDailySkillExperience share each hero's per-day earned table, so one skill's cap counts both
 * sources. Perk selection runs through one reason method that returns an empty string when a
 * choice is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.Campaign
{
    // Character progression: hero levels, skill XP, role training and perks.
    internal sealed class ProgressionSystem
    {
        private readonly Campaign C;
        internal ProgressionSystem(Campaign host){C=host;}
        private CampaignState State => C.State;

        /// <summary>
        /// Fills null progression collections on every hero so later code can index them without
        /// null checks. State.Touch runs only when something was actually created.
        /// </summary>
        public void EnsureHeroProgressionFields()
        {
            bool changed = false;
            foreach(Hero h in State.Heroes)
            {
                if(h.Perks==null){h.Perks=new List<string>();changed=true;}
                if(h.SkillFocus==null){h.SkillFocus=new SortedDictionary<string,int>(StringComparer.Ordinal);changed=true;}
                if(h.SkillXpRemainders==null){h.SkillXpRemainders=new SortedDictionary<string,double>(StringComparer.Ordinal);changed=true;}
                if(h.RoleTrainingEarned==null){h.RoleTrainingEarned=new SortedDictionary<string,double>(StringComparer.Ordinal);changed=true;}
            }
            if(changed)State.Touch();
        }

        // Each level needs more XP than the previous one, so levelling slows down.
        public static long HeroXpForLevel(int level){int l=Math.Max(1,Math.Min(50,level));return 125L*l*(l-1);}
        /// <summary>
        /// Steps up from level 1 while the XP meets the next threshold, stopping at 50. For
        /// example, 800 XP passes 250 and 750 but not 1500, giving level 3.
        /// </summary>
        public static int HeroLevelForXp(long xp){int l=1;while(l<50&&xp>=HeroXpForLevel(l+1))l++;return l;}
        public double HeroBattleHealthBonus(string heroId)
        {
            Hero h=string.IsNullOrEmpty(heroId)?null:State.Heroes.Get(heroId);
            // Each level above 1 adds 0.02, so a level 11 hero gets 0.2 plus the HeroHealth perk.
            // A negative perk value is ignored, and an empty or unknown id gives 0.
            return h==null?0:(HeroLevel(h)-1)*0.02+Math.Max(0,C.PersonalPerk(h,PerkEffect.HeroHealth,null));
        }

        /// <summary>
        /// A null hero counts as level 1. The stored Level, clamped to 1..50, acts as a floor, so
        /// XP never lowers a hero below it.
        /// </summary>
        public int HeroLevel(Hero hero){return hero==null?1:Math.Max(HeroLevelForXp(hero.Xp),Math.Max(1,Math.Min(50,hero.Level)));}
        public void GrantHeroExperience(Hero hero,int xp)
        {
            if(!CanEarnExperience(hero)||xp<=0)return;
            long total=Math.Max(0,hero.Xp);
            // Addition saturates at long.MaxValue instead of wrapping, and a negative stored total
            // restarts from 0.
            hero.Xp=total>long.MaxValue-xp?long.MaxValue:total+xp;
            hero.Level=HeroLevel(hero);
        }

        // Convert skill practice into skill XP, carrying fractional remainders.
        // No daily cap is applied to notable skills, so long-running work is not wasted.
        public void GrantSkillExperience(Hero hero,string skill,double xp,bool grantHeroXp=true)
        {
            // Dead or inactive heroes, skill ids outside SkillIds.All, and XP that is zero,
            // negative, NaN or infinite are ignored.
            if(!CanEarnExperience(hero)||!SkillIds.All.Contains(skill)||!PositiveFinite(xp))return;
            if(hero.SkillXpRemainders==null)hero.SkillXpRemainders=new SortedDictionary<string,double>(StringComparer.Ordinal);
            int level=hero.Skills.TryGetValue(skill,out int l)?l:0;
            // Skills cap at 300. A capped skill clears its pool and carry and grants nothing, hero
            // XP included.
            if(level>=300)
            {
                hero.Skills[skill]=300;hero.SkillXp[skill]=0;hero.SkillXpRemainders.Remove(skill);return;
            }
            double carried=hero.SkillXpRemainders.TryGetValue(skill,out double r)?r:0;
            // A carried remainder is valid only in [0,1), so any other saved value is discarded.
            if(double.IsNaN(carried)||double.IsInfinity(carried)||carried<0||carried>=1)carried=0;
            // XP is scaled by the learning rate and by one plus the Learning perk bonus (a
            // negative bonus is ignored). The result is capped at int.MaxValue before the carried
            // fraction is added.
            double precise=Math.Min(int.MaxValue,Math.Min(int.MaxValue,xp)*C.HeroLearningRate(hero,skill)*(1+Math.Max(0,C.PersonalPerk(hero,PerkEffect.Learning,skill)))) + carried;
            // Ordinary daily rates are often decimal after Learning/Reader
            // multipliers. A small tolerance prevents accumulated floating error
            // from becoming 0.9999999999999998 and hiding a full XP point forever.
            double rounded=Math.Round(precise);if(Math.Abs(precise-rounded)<1e-9)precise=rounded;
            int amount=(int)Math.Min(int.MaxValue,Math.Floor(precise));
            // The whole part is spent now and the fraction is carried: 2.7 spends 2 and stores
            // 0.7. The upper clamp keeps the stored value below 1, so it passes the check on the
            // next call.
            hero.SkillXpRemainders[skill]=Math.Max(0,Math.Min(0.999999999999,precise-amount));
            if(amount<=0)return;
            long current=(long)Math.Max(0,hero.SkillXp.TryGetValue(skill,out int c)?c:0)+amount;
            level=Math.Max(0,level);
            // Each level costs 50 + 10 × the current level. From level 10 with 100 stored and 60
            // gained, the 160 pays 150 for level 11 and leaves 10, short of the 160 needed next.
            while(level<300){int need=50+level*10;if(current<need)break;current-=need;level++;}
            hero.Skills[skill]=level;hero.SkillXp[skill]=level==300?0:(int)current;
            if(level==300)hero.SkillXpRemainders.Remove(skill);
            // At 300 the leftover pool is discarded, so only XP that paid for levels reaches the
            // hero. Below 300 the whole gain is passed on.
            int heroGain=level==300?(int)Math.Max(0,amount-current):amount;
            if(grantHeroXp)GrantHeroExperience(hero,heroGain);
        }

        public void ApplyRoleTraining(Party party,PartyRole role,Hero worker,double work)
        {
            // Only the hero who currently holds the role in that party trains, and the work must
            // be positive and finite.
            if(!PositiveFinite(work)||worker==null||!ReferenceEquals(C.RoleHolder(party,role),worker))return;
            // A quartermaster with no troops earns nothing.
            if(role==PartyRole.Quartermaster&&party.Troops.TotalTroops<=0)return;
            string skill;double rate,limit;
            // Each role maps to one skill, a rate per unit of work and a daily cap on raw XP.
            // Other roles train nothing.
            switch(role){
                case PartyRole.Scout:skill="scouting";rate=5;limit=100;break;
                case PartyRole.Surgeon:skill="medicine";rate=1;limit=60;break;
                case PartyRole.Quartermaster:skill="stewardship";rate=2;limit=60;break;
                case PartyRole.Engineer:skill="engineering";rate=1;limit=60;break;
                default:return;
            }
            if(worker.RoleTrainingEarned==null)worker.RoleTrainingEarned=new SortedDictionary<string,double>(StringComparer.Ordinal);
            long day=State.Clock.Day;
            // The first grant on a new day clears all of the worker's earned totals, which resets
            // every skill's cap at once.
            if(worker.RoleTrainingDay!=day){worker.RoleTrainingEarned.Clear();worker.RoleTrainingDay=day;}
            double earned=worker.RoleTrainingEarned.TryGetValue(skill,out double e)?e:0;
            // A NaN or infinite saved total is treated as a cap already used up for today.
            if(double.IsNaN(earned)||double.IsInfinity(earned))earned=limit;
            earned=Math.Max(0,Math.Min(limit,earned));
            // Scout work of 30 at rate 5 would give 150 but is cut to the cap of 100, and later
            // scout work that day gives nothing. The cap counts raw XP before learning
            // multipliers.
            double amount=Math.Min(limit-earned,work*rate);if(amount<=0)return;
            worker.RoleTrainingEarned[skill]=earned+amount;
            GrantSkillExperience(worker,skill,amount,true);
        }

        /// <summary>
        /// Uses the same daily-cap bookkeeping as role training, but with a cap from the caller and
        /// no rate. It shares the earned table and day with ApplyRoleTraining, so both feed one
        /// total per skill.
        /// </summary>
        public void GrantDailySkillExperience(Hero hero,string skill,double xp,double limit)
        {
            if(!CanEarnExperience(hero)||!PositiveFinite(xp)||!PositiveFinite(limit))return;
            if(hero.RoleTrainingEarned==null)hero.RoleTrainingEarned=new SortedDictionary<string,double>(StringComparer.Ordinal);
            long day=State.Clock.Day;
            if(hero.RoleTrainingDay!=day){hero.RoleTrainingEarned.Clear();hero.RoleTrainingDay=day;}
            double earned=hero.RoleTrainingEarned.TryGetValue(skill,out double value)?value:0;
            if(double.IsNaN(earned)||double.IsInfinity(earned))earned=limit;
            earned=Math.Max(0,Math.Min(limit,earned));
            double amount=Math.Min(limit-earned,xp);
            if(amount<=0)return;
            hero.RoleTrainingEarned[skill]=earned+amount;
            GrantSkillExperience(hero,skill,amount,true);
        }

        // Perks cost nothing; only one perk of each pair may be chosen.
        public string HeroPerkChoiceReason(string heroId,string perkId)
        {
            // Returns an empty string when the choice is allowed. Otherwise it returns the first
            // failing reason in this order: companion command state, player party state,
            // ownership, presence, perk existence, duplicate, pair conflict, then skill
            // requirement.
            string compat=C.CompanionCommandReason();if(!string.IsNullOrEmpty(compat))return compat;
            Party p=State.PlayerParty;
            if(p.State!=PartyState.Active&&p.State!=PartyState.InSettlement)return "Can't choose perks right now.";
            Hero hero=State.Heroes.Get(heroId??"");
            if(hero==null||hero.ClanId!=State.PlayerClanId||(hero.Id!=State.PlayerHeroId&&!C.IsOwnedCompanion(hero)))return "Pick yourself or a companion.";
            if(hero.State!=HeroState.Active||!Campaign.IsPresentPartyHero(p,hero))return "They have to be in your party to choose a perk.";
            HeroPerkDef perk=HeroPerks.All.FirstOrDefault(x=>x.Id==perkId);if(perk==null)return "Unknown perk.";
            if(hero.Perks!=null&&hero.Perks.Contains(perkId))return "Already chosen.";
            // The same perk was ruled out just above, so any chosen perk in this group is the
            // other one of the pair.
            if(hero.Perks!=null&&HeroPerks.All.Any(x=>x.Group==perk.Group&&hero.Perks.Contains(x.Id)))return "The other perk of this pair is already chosen.";
            if(hero.Skill(perk.Skill)<perk.RequiredSkill)return $"Requires {perk.RequiredSkill} {Skills.Name(perk.Skill)}.";
            return "";
        }
        /// <summary>
        /// Runs every perk through the full check and returns true if any one passes.
        /// </summary>
        public bool HasPerkToChoose(string heroId){return HeroPerks.All.Any(perk=>HeroPerkChoiceReason(heroId,perk.Id).Length==0);}
        public CommandResult ChooseHeroPerk(string heroId,string perkId)
        {
            // Validation comes first, so the hero lookup and First below always find their
            // targets.
            string blocked=HeroPerkChoiceReason(heroId,perkId);if(!string.IsNullOrEmpty(blocked))return CommandResult.Fail(blocked);
            Hero hero=State.Heroes.Get(heroId);HeroPerkDef perk=HeroPerks.All.First(x=>x.Id==perkId);
            if(hero.Perks==null)hero.Perks=new List<string>();
            hero.Perks.Add(perk.Id);
            string message=hero.Name+" chose "+perk.Name+".";
            State.AddLog(LogCategory.Info,message,hero.Id,perk.Id);State.Touch();
            return CommandResult.Success(message);
        }
        public bool HasRolePerk(Party party,PartyRole role,string perkId)
        {
            Hero hero=C.RoleHolder(party,role);
            if(hero?.Perks==null||!hero.Perks.Contains(perkId))return false;
            // Only scout, surgeon and quartermaster perks apply to roles, so engineer and any
            // other role never qualify.
            string group=role==PartyRole.Scout?"scout":role==PartyRole.Surgeon?"surgeon":role==PartyRole.Quartermaster?"quartermaster":"";
            if(group.Length==0)return false;
            HeroPerkDef perk=HeroPerks.All.FirstOrDefault(x=>x.Id==perkId&&x.Group==group);
            // The perk counts only while the holder still meets its skill requirement and owns
            // exactly one perk of that group.
            return perk!=null&&hero.Skill(perk.Skill)>=perk.RequiredSkill&&HeroPerks.All.Count(x=>x.Group==group&&hero.Perks.Contains(x.Id))==1;
        }

        internal static bool CanEarnExperience(Hero hero)
        {
            // Heroes in any state other than Dead or Inactive may earn experience.
            return hero!=null&&hero.State!=HeroState.Dead&&hero.State!=HeroState.Inactive;
        }
        internal static bool PositiveFinite(double value){return value>0&&!double.IsInfinity(value)&&!double.IsNaN(value);}
    }
}
