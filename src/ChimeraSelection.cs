/*
 * Holds one build as a body name, four skill keys, an active flag and a disabled-slot byte, and
 * can copy, compare and shape-check it.
 */
using System;
namespace HurricaneDifficulty;

sealed class ChimeraSelection
{
    internal string Body = "CommandoBody";
    internal string[] Skills = ["", "", "", ""];
    internal bool Active;
    internal byte DisabledSlots;

    /// <summary>
    /// Clone gives the copy its own skills array, so edits to the copy's slots leave this one
    /// unchanged.
    /// </summary>
    internal ChimeraSelection Copy() => new() { Body = Body, Skills = (string[])Skills.Clone(), Active = Active, DisabledSlots = DisabledSlots };
    /// <summary>
    /// Only the body and the four keys count; Active and DisabledSlots are ignored, and a skills
    /// array not four long never matches.
    /// </summary>
    internal bool SameBuild(ChimeraSelection other) => Body == other.Body && Skills.Length == 4 && other.Skills.Length == 4 &&
        Skills[0] == other.Skills[0] && Skills[1] == other.Skills[1] && Skills[2] == other.Skills[2] && Skills[3] == other.Skills[3];
    internal bool HasValidShape() => !string.IsNullOrWhiteSpace(Body) && Body.Length <= 128 && Skills is { Length: 4 } && Array.TrueForAll(Skills, key => key is not null && key.Length <= 512);
}
