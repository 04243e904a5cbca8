using System;
using System.Collections.Generic;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

/// <summary>
/// One step of a chapter. A step either checks itself automatically (<see cref="Check"/>) or
/// waits for the player to tick it off by hand.
/// </summary>
public sealed class TutorialStepDef
{
    /// <summary>Stable id recorded in the save.</summary>
    public string Id = "";

    /// <summary>Short title - the player's "got it".</summary>
    public string Title = "";

    /// <summary>The lesson itself.</summary>
    public string Text = "";

    /// <summary>Where to find it in the game, in plain words.</summary>
    public string Hint = "";

    /// <summary>What to <b>do</b> with it once you have found it - the practice beat.
    /// Optional; empty for the concepts you simply take in.</summary>
    public string Practice = "";

    /// <summary>True to count this step done, evaluated against the live game.
    /// Null for a manual step, which only the player ticks off.</summary>
    public Func<Campaign, TutorialState, bool>? Check;

    /// <summary>The player agreeing to count a manual step. Auto steps ignore it.</summary>
    public Action<Campaign, TutorialState>? Mark;

    /// <summary>Id of the control this step points at, for a step that has one to point at.
    /// Evaluated live; null or empty for a step that has no control to mark.</summary>
    public Func<Campaign, string?>? Target;

    /// <summary>True when the player has to tick this one off - there is no way the game can tell.</summary>
    public bool Manual => Check is null;
}

/// <summary>
/// A short named run of lessons - one aspect of the game each.
/// </summary>
public sealed class TutorialChapterDef
{
    /// <summary>Stable id recorded in the save, so progress outlives a rewording.</summary>
    public string Id = "";

    /// <summary>Short name - "The Clan", "The War".</summary>
    public string Name = "";

    /// <summary>One line on what the chapter is about.</summary>
    public string Summary = "";

    /// <summary>Glyph for the chapter roll.</summary>
    public string Icon = "";

    /// <summary>
    /// The order here is the order the player meets the steps, and StepNumber in the view counts
    /// through it from 1. The list starts empty, not null.
    /// </summary>
    public List<TutorialStepDef> Steps = new();
}

/// <summary>
/// The step the player is on, flattened into what the box needs - so the UI does not walk
/// the chapter structure itself.
/// </summary>
public sealed class TutorialView
{
    public bool Active;

    /// <summary>1-based chapter number, to show progress through the book.</summary>
    public int ChapterNumber;
    /// <summary>
    /// Chapters in the book, so ChapterNumber runs from 1 to ChapterCount.
    /// </summary>
    public int ChapterCount;

    /// <summary>1-based step within the current chapter.</summary>
    public int StepNumber;
    /// <summary>
    /// Steps in the current chapter, so StepNumber runs from 1 to StepCount. The third of five
    /// steps reads 3 of 5.
    /// </summary>
    public int StepCount;

    /// <summary>True when the player ticks the step off themselves.</summary>
    public bool Manual;

    /// <summary>This step is already done (the player's ticked off, or the game had it right
    /// away).</summary>
    public bool Done;

    /// <summary>The player has put the box away.</summary>
    public bool Minimised;

    /// <summary>The player is stepping past the tutorial.</summary>
    public bool Finished;

    /// <summary>
    /// The chapter's stable Id rather than its name, so anything keyed on it survives a rewording.
    /// </summary>
    public string ChapterId = "";
    public string ChapterName = "";
    /// <summary>
    /// Title, Text and Hint mirror the current step and default to empty rather than null, so the
    /// box can show them without checking.
    /// </summary>
    public string Title = "";
    public string Text = "";
    public string Hint = "";

    /// <summary>Which tab/card/hero the step is about, so the UI can build a jump-to-it link.
    /// Empty for a step that has nothing to point at.</summary>
    public string TargetId = "";

    /// <summary>What to do with it once found - the practice beat. Empty when there is no
    /// practice for the step.</summary>
    public string Practice = "";
}
