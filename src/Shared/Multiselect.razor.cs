/*
 * Backs a multiselect component that edits the caller-supplied List in place, adding or removing
 * an option on each toggle and then passing that same list to OnToggle. The summary text defaults
 * to "Any" or "None" when empty, a count when Small, otherwise the joined values.
 */
using Microsoft.AspNetCore.Components;

namespace Welrodex.Lib.Shared;

public partial class Multiselect
{
    private readonly Guid Id = Guid.NewGuid();

    [Parameter] public Func<IEnumerable<string>, string> TextFunction
    {
        // Used only while no TextFunction is set; e.g. ["a","b"] gives "a, b", or "2 selected"
        // when Small.
        get => _textFunction ?? (x =>
        {
            if (!x.Any())
            {
                return NoneIsAny ? "Any" : "None";
            }

            return Small
                ? x.Count() + " selected"
                : string.Join(", ", x);
        });
        set => _textFunction = value;
    }

    [Parameter] public IEnumerable<string> Options { get; set; } = default!;
    [Parameter] public IEnumerable<string>? PseudoOptions { get; set; }
    [Parameter] public bool Small { get; set; } = false;
    [Parameter] public bool NoneIsAny { get; set; } = true;
    [Parameter] public IList<string> List { get; set; } = default!;

    private IEnumerable<string> EffectiveList => List.Where(x => !string.IsNullOrWhiteSpace(x));
    [Parameter] public IDictionary<string, string>? Labels { get; set; }

    [Parameter] public EventCallback<IList<string>> OnToggle { get; set; }

    private async Task Toggle(string selectOption)
    {
        if (List.Contains(selectOption))
        {
            List.Remove(selectOption);
        }
        else
        {
            List.Add(selectOption);
        }

        // After each toggle, an empty-string entry is removed if one is present.
        if (List.Contains(string.Empty))
        {
            List.Remove(string.Empty);
        }

        // The callback receives the mutated List itself, not a copy.
        await OnToggle.InvokeAsync(List);
    }
}
