/*
 * Renders a list as a table, or as stacked panels when header and footer are hidden, with grouping
 * buttons, a live text filter and sum and average rows. Each render filters DataSource by
 * _searchText over SearchableColumns, groups what remains by the joined ActiveGroupings values,
 * and writes one block of rows per group. Cell text comes from GetString, which OnParametersSet
 * defaults to GetPropertyValue, so column names may be paths like "Owner.Name" or "Tags[0]";
 * numeric rows read GetLong and GetDecimal. ToggleGrouping edits ActiveGroupings in place, and the
 * re-render after the click applies it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Welrodex.Lib;

namespace Welrodex.Lib.Shared
{
	public class DataGrid<T> : ComponentBase
	{
		/// <summary>
		/// Column names are both header text and keys passed to GetString; in the summary rows the
		/// first column only holds the Sum, Avg or Total label.
		/// </summary>
		[Parameter] public IList<string> Columns { get; set; }
		/// <summary>
		/// Columns summed and averaged through GetDecimal. This and LongColumns are read without
		/// null checks whenever ShowHeaderAndFooter is true, so they must then be non-null, even if
		/// empty.
		/// </summary>
		[Parameter] public IList<string> FloatColumns { get; set; }
		[Parameter] public IList<string> LongColumns { get; set; }
		/// <summary>
		/// Every entry gets a toggle button; must be non-null when ShowHeaderAndFooter is true.
		/// </summary>
		[Parameter] public IList<string> Groupings { get; set; }
		/// <summary>
		/// Its order sets the order of values inside each group key; null or empty puts all items
		/// into one group with an empty key.
		/// </summary>
		[Parameter] public IList<string> ActiveGroupings { get; set; }
		[Parameter] public bool ShowSearch { get; set; } = true;
		[Parameter] public bool ShowHeaderAndFooter { get; set; } = true;
		[Parameter] public Func<T, string, long> GetLong { get; set; }
		[Parameter] public IList<string> SearchableColumns { get; set; }
		[Parameter] public IList<string> ImageColumns { get; set; }
		[Parameter] public Func<T, string, string> GetString { get; set; }
		[Parameter] public Func<T, string> GetHeading { get; set; }
		[Parameter] public Func<T, string> GetSubHeading { get; set; }
		/// <summary>
		/// Items matching this predicate get the isActive class.
		/// </summary>
		[Parameter] public Predicate<T> IsActive { get; set; }
		[Parameter] public Func<T, string, decimal> GetDecimal { get; set; }
		[Parameter] public IList<T> DataSource { get; set; }
		/// <summary>
		/// Called when a row is clicked; when set, rows also get the canOpen class.
		/// </summary>
		[Parameter] public Action<T> Open { get; set; }
		[Parameter] public string OpenText { get; set; }
		/// <summary>
		/// Written by the search box's oninput binder, so each keystroke re-renders and re-filters.
		/// </summary>
		string _searchText;

		/// <summary>
		/// Panel rows need the header and footer off and both heading delegates; without the
		/// delegates a hidden header still gives ordinary cell rows.
		/// </summary>
		private bool ShowAsPanel => !ShowHeaderAndFooter && GetHeading != null && GetSubHeading != null;

		protected override void BuildRenderTree(RenderTreeBuilder __builder)
		{
			// A null or empty source renders nothing, not even the grouping buttons or the search
			// box.
			if (DataSource == null || !DataSource.Any())
				return;

			#region search
			if (ShowHeaderAndFooter)
			{
				__builder.OpenElement(0, "div");
				__builder.AddAttribute(1, "class", "col col-6 groupingLine");
				__builder.AddAttribute(2, "b-dl21x0m7hm");
				__builder.AddMarkupContent(3, "<span b-dl21x0m7hm>Grouping: </span>");
				foreach (var grouping in Groupings)
				{
					__builder.OpenElement(4, "button");
					// The foreach variable is fresh per iteration, so each button's lambda toggles
					// its own grouping.
					__builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGrouping(grouping)));
					// Parsed as (Contains ?? false) ? ... : ..., so a null ActiveGroupings shows
					// every button as secondary.
					__builder.AddAttribute(6, "class", (ActiveGroupings?.Contains(grouping) ?? false ? "btnPrimary" : "btnSecondary") + " likeAButton btnSmall");
					__builder.AddAttribute(7, "b-dl21x0m7hm");
					__builder.AddContent(8, grouping);
					__builder.CloseElement(); // button
				}
				__builder.CloseElement(); //div groupingLine
			}
			if (ShowSearch)
			{
				__builder.OpenElement(9, "div");
				// The search box takes the whole row when the grouping line is hidden.
				__builder.AddAttribute(10, "class", "col " + (ShowHeaderAndFooter ? "col-6" : "col-12") + " searchLine");
				__builder.AddAttribute(11, "b-dl21x0m7hm");
				__builder.AddMarkupContent(12, "<img src=\"_content/Welrodex.Lib/assets/magnify.svg\" alt=\"search\" b-dl21x0m7hm>\r\n\t\t");
				__builder.OpenElement(13, "input");
				__builder.AddAttribute(14, "class", "inputSm");
				__builder.AddAttribute(15, "type", "text");
				__builder.AddAttribute(16, "value", BindConverter.FormatValue(_searchText));
				__builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, new System.Action<string>((string __value) => _searchText = __value), _searchText));
				__builder.SetUpdatesAttributeName("value");
				__builder.AddAttribute(18, "b-dl21x0m7hm");
				__builder.CloseElement(); // input
				__builder.CloseElement(); // div
			}


			var result = DataSource;
			// Keeps an item when any searchable column's text contains the search text, ignoring
			// case; a null cell counts as no match, and blank or whitespace-only text disables
			// filtering. Example: "ann" keeps a row whose name is "Joanna".
			if (!string.IsNullOrWhiteSpace(_searchText) && SearchableColumns != null && SearchableColumns.Any())
				result = result.Where(x => SearchableColumns.Any(col => GetString(x, col)?.Contains(_searchText, StringComparison.InvariantCultureIgnoreCase) ?? false)).ToList();

			// Keys join the active grouping values with " - ": with ActiveGroupings ["Color",
			// "Size"] an item with "Red" and "Large" lands in "Red - Large". Groups keep the order
			// in which their first item appears.
			var groups = result.GroupBy(x =>
			string.Join(" - ", ActiveGroupings?.Select(g => GetString(x, g)) ?? Enumerable.Empty<string>()));

			#endregion

			// Header
			__builder.OpenElement(19, "div");
			__builder.AddAttribute(20, "class", "col col-12");
			__builder.AddAttribute(21, "b-dl21x0m7hm");
			__builder.OpenElement(22, "table");
			__builder.AddAttribute(23, "class", "table " + (ShowAsPanel ? "tableWithPanelCell" : null));
			__builder.AddAttribute(24, "b-dl21x0m7hm");
			if (ShowHeaderAndFooter)
			{
				__builder.OpenElement(25, "thead");
				__builder.AddAttribute(26, "b-dl21x0m7hm");
				__builder.OpenElement(27, "tr");
				__builder.AddAttribute(28, "b-dl21x0m7hm");
				foreach (var col in Columns)
				{
					__builder.OpenElement(29, "th");
					__builder.AddAttribute(30, "scope", "col");
					__builder.AddAttribute(31, "b-dl21x0m7hm");
					__builder.AddContent(32, col);
					__builder.CloseElement();
				}
				// This empty header cell lines up with the trailing empty cell of the summary
				// rows.
				__builder.AddMarkupContent(33, "<th scope=\"col\" b-dl21x0m7hm></th>");
				__builder.CloseElement();
				__builder.CloseElement();
			}
			// Table Content
			__builder.OpenElement(34, "tbody");
			__builder.AddAttribute(35, "b-dl21x0m7hm");
			foreach (var gr in groups)
			{
				if (ShowHeaderAndFooter)
				{
					__builder.OpenElement(36, "tr");
					__builder.AddAttribute(37, "class", "groupHeader");
					__builder.AddAttribute(38, "b-dl21x0m7hm");
					__builder.OpenElement(39, "th");
					// Spans every data column plus the trailing empty one.
					__builder.AddAttribute(40, "colspan", Columns.Count + 1);
					__builder.AddAttribute(41, "b-dl21x0m7hm");
					__builder.OpenElement(42, "h2");
					__builder.AddAttribute(43, "b-dl21x0m7hm");
					__builder.AddContent(44, gr.Key);
					__builder.CloseElement();
					__builder.CloseElement();
					__builder.CloseElement();
				}


				foreach (var item in gr)
				{
					// Example: with Open set and IsActive true the class is "canOpen isActive";
					// with neither it is a single space.
					string className = (Open != null ? "canOpen" : string.Empty) + " " + ((IsActive?.Invoke(item) ?? false) ? "isActive" : string.Empty);
					if (ShowAsPanel)
					{
						//for smaller screens it can be better to show a panel, like in a social media app, one row per item (consisting of several DOM elements); the title is bigger, below it a subtext, with an image to the left
						__builder.OpenElement(45, "tr");
						// In panel mode the classes go on the inner div, not on the row.
						__builder.AddAttribute(46, "class", "");
						// The click is wired even when Open is null; OpenItem then does nothing.
						__builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenItem(item)));
						__builder.AddAttribute(48, "b-dl21x0m7hm");
						__builder.OpenElement(49, "div");
						__builder.AddAttribute(50, "class", "item " + className);
						__builder.AddAttribute(51, "b-dl21x0m7hm");
						if (ImageColumns is not null && ImageColumns.Any())
						{
							// Only the first image column supplies the panel picture; a blank id
							// skips the image.
							var imageId = GetString(item, ImageColumns.First());
							if (!string.IsNullOrWhiteSpace(imageId))
							{
								__builder.OpenElement(52, "img");
								// The id from GetString becomes part of the image host name.
								__builder.AddAttribute(53, "src", "https://" + imageId + ".ipfs.w3s.link");
								__builder.AddAttribute(54, "alt", "Item image");
								__builder.AddAttribute(55, "class", "profile-pic");
								__builder.AddAttribute(56, "b-dl21x0m7hm");
								__builder.CloseElement();
							}
						}
						__builder.OpenElement(57, "div");
						__builder.AddAttribute(58, "class", "text-content");
						__builder.AddAttribute(59, "b-dl21x0m7hm");
						__builder.OpenElement(60, "p");
						__builder.AddAttribute(61, "class", "name");
						__builder.AddAttribute(62, "b-dl21x0m7hm");
						// ShowAsPanel being true guarantees GetHeading and GetSubHeading are
						// non-null here.
						__builder.AddContent(63, GetHeading(item));
						__builder.CloseElement();
						__builder.AddMarkupContent(64, "\r\n\t\t\t\t\t\t\t\t\t");
						__builder.OpenElement(65, "p");
						__builder.AddAttribute(66, "class", "subtext");
						__builder.AddAttribute(67, "b-dl21x0m7hm");
						__builder.AddContent(68, GetSubHeading(item));
						__builder.CloseElement();
						__builder.CloseElement();
						__builder.CloseElement();//div item
						__builder.CloseElement();//tr
					}
					else
					{
						__builder.OpenElement(69, "tr");
						__builder.AddAttribute(70, "class", className);
						__builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenItem(item)));
						__builder.AddAttribute(72, "b-dl21x0m7hm");
						foreach (var col in Columns)
						{
							// Image columns show a picture built from the cell value instead of
							// text.
							if (ImageColumns?.Contains(col) ?? false)
							{
								__builder.OpenElement(73, "td");
								__builder.AddAttribute(74, "b-dl21x0m7hm");
								__builder.OpenElement(75, "img");
								__builder.AddAttribute(76, "src", "https://" + GetString(item, col) + ".ipfs.w3s.link");
								__builder.AddAttribute(77, "alt", "profile picture");
								__builder.AddAttribute(78, "class", "socialProfileImage");
								__builder.AddAttribute(79, "b-dl21x0m7hm");
								__builder.CloseElement();
								__builder.CloseElement();
							}
							else
							{
								__builder.OpenElement(80, "td");
								__builder.AddAttribute(81, "b-dl21x0m7hm");
								__builder.AddContent(82, GetString(item, col));
								__builder.CloseElement();
							}
						}
						__builder.CloseElement();
					}
				}

				// Per-group Sum and Avg rows appear only when there is more than one group; groups
				// is a deferred query, so Count() runs the grouping again.
				if (ShowHeaderAndFooter && groups.Count() > 1)
				{
					if (LongColumns.Any() || FloatColumns.Any())
					{
						__builder.OpenElement(83, "tr");
						__builder.AddAttribute(84, "class", "sum");
						__builder.AddAttribute(85, "b-dl21x0m7hm");
						__builder.AddMarkupContent(86, "<td b-dl21x0m7hm>Sum</td>");
						// Skip(1) leaves the first column to the label, so a numeric first column
						// is never summed.
						foreach (var col in Columns.Skip(1))
						{
							if (LongColumns.Contains(col))
							{
								__builder.OpenElement(87, "td");
								__builder.AddAttribute(88, "b-dl21x0m7hm");
								// Group values use default formatting, unlike the footer's "0.##".
								__builder.AddContent(89, gr.Sum(x => GetLong(x, col)));
								__builder.CloseElement();
							}
							else
							if (FloatColumns.Contains(col))
							{
								__builder.OpenElement(90, "td");
								__builder.AddAttribute(91, "b-dl21x0m7hm");
								__builder.AddContent(92, gr.Sum(x => GetDecimal(x, col)));
								__builder.CloseElement();
							}
							else
							{
								__builder.AddMarkupContent(93, "<td b-dl21x0m7hm></td>");
							}
						}
						__builder.AddMarkupContent(94, "<td b-dl21x0m7hm></td>");
						__builder.CloseElement();
						__builder.AddMarkupContent(95, "\r\n\t\t\t\t\t");
						__builder.OpenElement(96, "tr");
						__builder.AddAttribute(97, "class", "avg");
						__builder.AddAttribute(98, "b-dl21x0m7hm");
						__builder.AddMarkupContent(99, "<td b-dl21x0m7hm>Avg</td>");
						foreach (var col in Columns.Skip(1))
						{
							if (LongColumns.Contains(col))
							{
								__builder.OpenElement(100, "td");
								__builder.AddAttribute(101, "b-dl21x0m7hm");
								// An average of longs yields a double: values 3 and 4 give 3.5.
								__builder.AddContent(102, gr.Average(x => GetLong(x, col)));
								__builder.CloseElement();
							}
							else
							if (FloatColumns.Contains(col))
							{
								__builder.OpenElement(103, "td");
								__builder.AddAttribute(104, "b-dl21x0m7hm");
								__builder.AddContent(105, gr.Average(x => GetDecimal(x, col)));
								__builder.CloseElement();
							}
							else
							{
								__builder.AddMarkupContent(106, "<td b-dl21x0m7hm></td>");
							}
						}
						__builder.AddMarkupContent(107, "<td b-dl21x0m7hm></td>");
						__builder.CloseElement();
					}
				}
			}
			// Closes tbody; the footer follows as its sibling inside the table.
			__builder.CloseElement();

			if (ShowHeaderAndFooter)
			{
				//Footer
				if (LongColumns.Any() || FloatColumns.Any())
				{
					__builder.OpenElement(108, "tfoot");
					__builder.AddAttribute(109, "b-dl21x0m7hm");
					__builder.OpenElement(110, "tr");
					__builder.AddAttribute(111, "class", "sum");
					__builder.AddAttribute(112, "b-dl21x0m7hm");
					__builder.AddMarkupContent(113, "<td b-dl21x0m7hm>Total</td>");
					foreach (var col in Columns.Skip(1))
					{
						if (LongColumns.Contains(col))
						{
							__builder.OpenElement(114, "td");
							__builder.AddAttribute(115, "b-dl21x0m7hm");
							// Totals run over DataSource, not the filtered result, so the search
							// text does not change them. "0.##" keeps up to two decimals: 12.3456
							// shows "12.35" and 7 shows "7".
							__builder.AddContent(116, DataSource.Sum(x => GetLong(x, col)).ToString("0.##"));
							__builder.CloseElement();
						}
						else
						if (FloatColumns.Contains(col))
						{
							__builder.OpenElement(117, "td");
							__builder.AddAttribute(118, "b-dl21x0m7hm");
							__builder.AddContent(119, DataSource.Sum(x => GetDecimal(x, col)).ToString("0.##"));
							__builder.CloseElement();
						}
						else
						{
							__builder.AddMarkupContent(120, "<td b-dl21x0m7hm></td>");
						}
					}
					__builder.AddMarkupContent(121, "<td b-dl21x0m7hm></td>");
					__builder.CloseElement();
					__builder.AddMarkupContent(122, "\r\n\t\t\t\t");
					__builder.OpenElement(123, "tr");
					__builder.AddAttribute(124, "class", "avg");
					__builder.AddAttribute(125, "b-dl21x0m7hm");
					__builder.AddMarkupContent(126, "<td b-dl21x0m7hm>Avg</td>");
					foreach (var col in Columns.Skip(1))
					{
						if (LongColumns.Contains(col))
						{
							__builder.OpenElement(127, "td");
							__builder.AddAttribute(128, "b-dl21x0m7hm");
							// Example: long values 1, 2 and 2 average 1.666…, shown as "1.67".
							__builder.AddContent(129, DataSource.Average(x => GetLong(x, col)).ToString("0.##"));
							__builder.CloseElement();
						}
						else
						if (FloatColumns.Contains(col))
						{
							__builder.OpenElement(130, "td");
							__builder.AddAttribute(131, "b-dl21x0m7hm");
							__builder.AddContent(132, DataSource.Average(x => GetDecimal(x, col)).ToString("0.##"));
							__builder.CloseElement();
						}
						else
						{
							__builder.AddMarkupContent(133, "<td b-dl21x0m7hm></td>");
						}
					}
					__builder.AddMarkupContent(134, "<td b-dl21x0m7hm></td>");
					__builder.CloseElement();
					__builder.CloseElement();
				}
			}

			// Closes the table, then the outer column div.
			__builder.CloseElement();
			__builder.CloseElement();
		}

		/// <summary>
		/// Runs before the render that follows new parameters, so a missing GetString is replaced
		/// before BuildRenderTree calls it.
		/// </summary>
		protected override void OnParametersSet()
		{
			base.OnParametersSet();
			// ??= keeps a caller-supplied delegate; the default reads the property path by
			// reflection and returns null for a null value.
			GetString ??= (item, prop) => GetPropertyValue(item, prop)?.ToString();
		}

		/// <summary>
		/// Adds the grouping when absent and removes it when present; an added grouping goes last,
		/// so it becomes the last part of each group key. It edits the list the parent passed,
		/// creating one only when none was given.
		/// </summary>
		private void ToggleGrouping(String grouping)
		{
			ActiveGroupings ??= new List<string>();
			if (ActiveGroupings.Contains(grouping))
				ActiveGroupings.Remove(grouping);
			else
				ActiveGroupings.Add(grouping);
		}

		private void OpenItem(T item)
		{
			// Nothing happens when no Open handler is set.
			Open?.Invoke(item);
		}

		/// <summary>
		/// Resolves a path of public instance properties, ignoring case: the name splits at its
		/// first dot and each part recurses, so "Owner.Address.City" descends three levels. A null
		/// at any level or an unknown name returns null; a null src or propName throws
		/// ArgumentException.
		/// </summary>
		public static object GetPropertyValue(object src, string propName)
		{
			if (src == null) throw new ArgumentException("Value cannot be null.", "src");
			if (propName == null) throw new ArgumentException("Value cannot be null.", "propName");
			if (propName.Contains("."))//complex type nested
			{
				// Limiting the split to two parts keeps the rest whole: "A.B.C" becomes "A" and
				// "B.C".
				var parts = propName.Split(new char[] { '.' }, 2);
				var parent = GetPropertyValue(src, parts[0]);
				return parent == null ? null : GetPropertyValue(parent, parts[1]);
			}
			else
			{

				// Handles one index per segment: "Tags[2]" reads property Tags and, when it is an
				// IList, returns its element 2. The index text goes through Convert.ToInt32, which
				// throws on non-numeric text.
				if (propName.Contains("["))
				{

					int startBracket = propName.IndexOf('[');
					int endBracket = propName.IndexOf(']');
					var indexToGet = propName.Substring(startBracket + 1, endBracket - startBracket - 1);
					var bracketsToReplace = "[" + indexToGet + "]";
					int intIndexToGet = Convert.ToInt32(indexToGet);
					propName = propName.Replace(bracketsToReplace, "");
					PropertyInfo indexedProp = src.GetType().GetProperty(propName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
					// When the property is not an IList, control falls through and returns the
					// whole value under the bracket-free name.
					if (indexedProp?.GetValue(src, null) is System.Collections.IList list)
					{
						return list[intIndexToGet];
					}

				}

				PropertyInfo prop = src.GetType().GetProperty(propName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
				return prop != null ? prop.GetValue(src, null) : null;
			}
		}
	}
}
