/*
 * Checkbox with a label, optional child content and a styled checkmark span, meant for two-way
 * binding through IsChecked and IsCheckedChanged. A click runs the input's onchange binder, which
 * assigns IsChecked; the setter stores the value and notifies the parent through IsCheckedChanged
 * and StateChanged. Disabled both disables the input and adds a container class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using Welrodex.Lib;

namespace Welrodex.Lib.Shared
{
	public class Checkbox : ComponentBase
	{
		[Parameter] public string Label { get; set; }
		[Parameter] public RenderFragment ChildContent { get; set; }
		[Parameter] public bool Small { get; set; }
		private bool _isChecked;

		[Parameter]
		public bool IsChecked
		{
			get { return _isChecked; }
			set
			{
				// The callbacks run only on a real change, so a parent passing back the value it
				// just received starts no second round of notifications.
				if (_isChecked != value)
				{
					_isChecked = value;
					IsCheckedChanged.InvokeAsync(_isChecked);
					StateChanged.InvokeAsync();
				}
			}
		}
		[Parameter] public EventCallback<bool> IsCheckedChanged { get; set; }
		[Parameter] public EventCallback StateChanged { get; set; }
		[Parameter] public bool Disabled { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "label");
			builder.AddAttribute(1, "class", "checkcontainer " + (Disabled ? "mandatorycontainer" : ""));
			builder.AddAttribute(2, "b-p32jfuckcb");
			builder.AddContent(3, ChildContent);
			// Label is inserted as raw markup; a blank label becomes a non-breaking space so the
			// label never renders empty.
			builder.AddContent(4, (MarkupString)(string.IsNullOrWhiteSpace(Label) ? "&nbsp;" : Label));
			builder.AddMarkupContent(5, "\r\n    ");
			builder.OpenElement(6, "input");
			builder.AddAttribute(7, "type", "checkbox");
			builder.AddAttribute(8, "disabled", Disabled);
			builder.AddAttribute(9, "checked", BindConverter.FormatValue(IsChecked));
			builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, new Action<bool>((bool value) => IsChecked = value), IsChecked));
			builder.SetUpdatesAttributeName("checked");
			builder.AddAttribute(11, "b-p32jfuckcb");
			builder.CloseElement(); // input
			builder.AddMarkupContent(12, "\r\n\t");
			builder.OpenElement(13, "span");
			builder.AddAttribute(14, "class", "checkmark " + (Small ? "inputSm" : string.Empty));
			builder.AddAttribute(15, "b-p32jfuckcb");
			builder.CloseElement(); // span
			builder.CloseElement(); // label
		}
	}
}
