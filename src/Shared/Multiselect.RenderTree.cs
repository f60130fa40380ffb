/*
 * Renders Multiselect as a button showing TextFunction's summary of EffectiveList, which opens a
 * Bootstrap modal listing one checkbox per option. Pseudo options come first, ticked and disabled;
 * the other options are ticked when List contains them and call Toggle when changed. Button and
 * modal are paired through an id built from Id, so each instance on a page opens its own dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welrodex.Lib.Shared;

public partial class Multiselect : ComponentBase
{
    private Func<IEnumerable<string>, string>? _textFunction;

    /// <summary>
    /// Sequence numbers belong to positions in this code, not to items, so each loop reuses the
    /// same numbers for every row; Blazor's diff relies on them staying fixed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        // Without Small the class keeps a trailing space, which browsers ignore.
        __builder.AddAttribute(1, "class", "btnSecondary " + (Small ? "deployInput btnSmall" : ""));
        __builder.AddAttribute(2, "data-bs-toggle", "modal");
        __builder.AddAttribute(3, "data-bs-target", "#multiselectModal-" + Id.ToString());
        // b-ualwshnmoc is the CSS isolation scope attribute that lets the component's scoped
        // styles reach each element here.
        __builder.AddAttribute(4, "b-ualwshnmoc");
        __builder.AddContent(5, TextFunction(EffectiveList));
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\r\n\r\n");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "modal fade");
        __builder.AddAttribute(9, "id", "multiselectModal-" + Id.ToString());
        __builder.AddAttribute(10, "tabindex", "-1");
        __builder.AddAttribute(11, "role", "dialog");
        __builder.AddAttribute(12, "aria-labelledby", "exampleModalLabel");
        __builder.AddAttribute(13, "aria-hidden", "true");
        __builder.AddAttribute(14, "b-ualwshnmoc");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "modal-dialog");
        __builder.AddAttribute(17, "role", "document");
        __builder.AddAttribute(18, "b-ualwshnmoc");
        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "modal-content");
        __builder.AddAttribute(21, "b-ualwshnmoc");
        __builder.AddMarkupContent(22, "<div class=\"modal-header\" b-ualwshnmoc><h5 class=\"modal-title\" id=\"exampleModalLabel\" b-ualwshnmoc>Select</h5>\r\n\t\t\t\t<button type=\"button\" class=\"close\" data-bs-dismiss=\"modal\" aria-label=\"Close\" b-ualwshnmoc><span aria-hidden=\"true\" b-ualwshnmoc>&times;</span></button></div>\r\n\t\t\t");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "modal-body row");
        __builder.AddAttribute(25, "b-ualwshnmoc");
        if (PseudoOptions != null)
        {
            foreach (var item in PseudoOptions)
            {
                // Labels may be null; values it lacks show as themselves.
                var pseudoLabel = Labels != null && Labels.TryGetValue(item, out var x) ? x : item;
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "col col-12");
                __builder.AddAttribute(28, "b-ualwshnmoc");
                __builder.OpenComponent<Checkbox>(29);
                __builder.AddAttribute(30, "Label", pseudoLabel);
                __builder.AddAttribute(31, "IsChecked", true);
                // Pseudo options show checked whatever List holds and get no change callback.
                __builder.AddAttribute(32, "Disabled", true);
                __builder.CloseComponent();
                __builder.CloseElement();
            }
        }

        // Skips options that are also pseudo options so none appears twice: with Options all, a, b
        // and PseudoOptions all, this loop renders a and b.
        var distinctOptions = Options.Where(o => !(PseudoOptions ?? Enumerable.Empty<string>()).Contains(o));
        foreach (var option in distinctOptions)
        {
            var selectOption = option;
            var isChecked = List.Contains(selectOption);
            var label = Labels != null && Labels.TryGetValue(selectOption, out var x) ? x : selectOption;
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "col col-12");
            __builder.AddAttribute(35, "b-ualwshnmoc");
            __builder.OpenComponent<Checkbox>(36);
            __builder.AddAttribute(37, "Label", label);
            __builder.AddAttribute(38, "IsChecked", isChecked);
            // The new state x is ignored: Toggle switches the option by value, and the box's tick
            // comes from List on the next render.
            __builder.AddAttribute(39, "IsCheckedChanged", EventCallback.Factory.Create<bool>(this, async (bool x) =>
            {
                await Toggle(selectOption);
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        // Closes modal-body; the last three closes end modal-content, modal-dialog and the modal.
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\r\n\t\t\t");
        __builder.AddMarkupContent(41, "<div class=\"modal-footer\" b-ualwshnmoc><button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\" b-ualwshnmoc>Close</button></div>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
