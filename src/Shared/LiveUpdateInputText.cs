/*
 * Text input for edit forms that commits on every keystroke. It renders the same input as
 * InputText but binds oninput instead of onchange, so CurrentValueAsString, and with it the bound
 * value, updates while the user types.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace Welrodex.Lib.Shared;

public class LiveUpdateInputText : InputText
{
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		var attributes = this.AdditionalAttributes;
		var cssClass = this.CssClass;
		var value = BindConverter.FormatValue(this.CurrentValueAsString);
		builder.OpenElement(0, "input");
		builder.AddMultipleAttributes(1, attributes); //add the additional attributes
		builder.AddAttribute(2, "class", cssClass); //add user defined css
		builder.AddAttribute(3, "value", value);
		// A null culture makes the binder use the current culture.
		builder.AddAttribute(4, "oninput", EventCallback.Factory.CreateBinder(this, __value => this.CurrentValueAsString = __value, this.CurrentValueAsString, (CultureInfo) null));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
	}
}
