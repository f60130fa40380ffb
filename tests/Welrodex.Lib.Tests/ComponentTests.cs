/*
 * bUnit tests that render the library's Checkbox, Multiselect, LiveUpdateInputText and DataGrid
 * components and check their markup and callbacks. The DataGrid tests share the Row type and three
 * fixed Rows; Grid renders them with a common set of columns, groupings and accessors that a test
 * can extend, and Cells flattens rendered rows to text for comparison.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using Welrodex.Lib.Shared;

namespace Welrodex.Lib.Tests;

public class ComponentTests : BunitContext
{
    [Fact]
    public void Checkbox_BindsIsCheckedAndShowsTheDisabledState()
    {
        bool? value = null;
        var cut = Render<Checkbox>(p => p.Add(x => x.Label, "Accept").Add(x => x.IsCheckedChanged, v => value = v));
        // Change fires the input's change event, which reaches IsCheckedChanged and sets value to
        // true.
        cut.Find("input").Change(true);

        Assert.True(value);
        Assert.Contains("Accept", cut.Find("label").TextContent);
        Assert.False(cut.Find("input").HasAttribute("disabled"));
        var disabled = Render<Checkbox>(p => p.Add(x => x.Disabled, true).Add(x => x.IsChecked, true));
        Assert.True(disabled.Find("input").HasAttribute("disabled"));
        Assert.True(disabled.Find("input").HasAttribute("checked"));
        Assert.Contains("mandatorycontainer", disabled.Find("label").ClassName);
    }

    [Fact]
    public void Multiselect_ModalTogglesOptionsAndShowsPseudoOptionsTickedAndDisabled()
    {
        IList<string> toggled = null;
        var cut = Render<Multiselect>(p => p
            .Add(x => x.Options, new[] { "all", "a", "b" })
            .Add(x => x.PseudoOptions, new[] { "all" })
            .Add(x => x.List, new List<string> { "a" })
            .Add(x => x.Labels, new Dictionary<string, string> { ["all"] = "Everything", ["b"] = "Bee" })
            .Add(x => x.OnToggle, l => toggled = l));
        // Three boxes: the pseudo option all once, then a and b.
        var boxes = cut.FindAll(".modal-body input");

        // The button's target must name this modal's id, or clicking it would not open this
        // instance.
        Assert.Equal("#" + cut.Find(".modal").Id, cut.Find("button").GetAttribute("data-bs-target"));
        Assert.Equal(3, boxes.Count);
        Assert.True(boxes[0].HasAttribute("checked") && boxes[0].HasAttribute("disabled"));
        // Labels rename all and b; a has no label and shows as itself.
        Assert.Equal(new[] { "Everything", "a", "Bee" }, cut.FindAll(".modal-body label").Select(x => x.TextContent.Trim()));
        // Ticking b adds it to the current List: OnToggle gets the whole list a, b, which the
        // button then shows. Unticking a below leaves b.
        boxes[2].Change(true);
        Assert.Equal(new[] { "a", "b" }, toggled);
        Assert.Equal("a, b", cut.Find("button").TextContent);
        cut.FindAll(".modal-body input")[1].Change(false);
        Assert.Equal(new[] { "b" }, toggled);
    }

    [Fact]
    public void Multiselect_ButtonTextIsAnyNoneTheJoinedListOrTheCount()
    {
        string Text(List<string> list, bool small = false, bool noneIsAny = true) => Render<Multiselect>(p => p
            .Add(x => x.Options, new[] { "a", "b" }).Add(x => x.List, list)
            .Add(x => x.Small, small).Add(x => x.NoneIsAny, noneIsAny)).Find("button").TextContent;

        // With NoneIsAny on, a list holding only an empty string reads Any; with it off, an empty
        // list reads None.
        Assert.Equal("Any", Text(new List<string> { "" }));
        Assert.Equal("None", Text(new List<string>(), noneIsAny: false));
        Assert.Equal("a, b", Text(new List<string> { "a", "b" }));
        Assert.Equal("2 selected", Text(new List<string> { "a", "b" }, small: true));
    }

    [Fact]
    public void LiveUpdateInputText_ChangesTheBoundValueOnEveryKeystroke()
    {
        var model = new Row();
        var cut = Render<LiveUpdateInputText>(p => p
            .AddCascadingValue(new EditContext(model))
            .Add(x => x.Value, model.Name)
            .Add(x => x.ValueChanged, v => model.Name = v)
            .Add(x => x.ValueExpression, () => model.Name));

        // Input raises the input event, not change, so the model follows each keystroke.
        cut.Find("input").Input("a");
        Assert.Equal("a", model.Name);
        cut.Find("input").Input("ab");
        Assert.Equal("ab", model.Name);
    }

    public class Row
    {
        public string Name { get; set; }
        public string Team { get; set; }
        public long Points { get; set; }
        public decimal Score { get; set; }
        public Row Boss { get; set; }
        public List<string> Tags { get; set; } = new();
    }

    private static readonly List<Row> Rows = new()
    {
        new() { Name = "Ann", Team = "Red", Points = 10, Score = 1.5m },
        new() { Name = "Bob", Team = "Blue", Points = 20, Score = 2.5m },
        new() { Name = "Cid", Team = "Red", Points = 30, Score = 3m }
    };

    /// <summary>
    /// activeGroupings false passes null for ActiveGroupings; GetLong and GetDecimal ignore the
    /// column because Points and Score are the only long and float columns.
    /// </summary>
    private IRenderedComponent<DataGrid<Row>> Grid(Action<ComponentParameterCollectionBuilder<DataGrid<Row>>> more = null,
        List<Row> rows = null, List<string> columns = null, bool activeGroupings = true)
    {
        return Render<DataGrid<Row>>(p =>
        {
            p.Add(x => x.DataSource, rows ?? Rows)
                .Add(x => x.Columns, columns ?? new List<string> { "Name", "Team", "Points", "Score" })
                .Add(x => x.Groupings, new List<string> { "Team" })
                .Add(x => x.ActiveGroupings, activeGroupings ? new List<string>() : null)
                .Add(x => x.LongColumns, new List<string> { "Points" })
                .Add(x => x.FloatColumns, new List<string> { "Score" })
                .Add(x => x.SearchableColumns, new List<string> { "Name" })
                .Add(x => x.GetLong, (r, c) => r.Points)
                .Add(x => x.GetDecimal, (r, c) => r.Score);
            more?.Invoke(p);
        });
    }

    private static string[] Cells(IRenderedComponent<DataGrid<Row>> cut, string rows)
    {
        // Joins each row's cells with |, so empty cells show as adjacent bars: in "Total||60|7|"
        // Team and the last cell are empty.
        return cut.FindAll(rows).Select(r => string.Join("|", r.Children.Select(c => c.TextContent))).ToArray();
    }

    [Fact]
    public void DataGrid_ShowsColumnsFooterTotalsAndOpensTheClickedRow()
    {
        Row opened = null;
        var cut = Grid(p => p.Add(x => x.Open, r => opened = r));

        Assert.Equal(new[] { "Name", "Team", "Points", "Score", "" }, cut.FindAll("thead th").Select(x => x.TextContent));
        Assert.Equal(new[] { "Ann|Red|10|1.5", "Bob|Blue|20|2.5", "Cid|Red|30|3" }, Cells(cut, "tbody tr.canOpen"));
        // Totals 10+20+30 = 60 and 1.5+2.5+3 = 7; averages 60/3 = 20 and 7/3 = 2.333…, shown as
        // 2.33.
        Assert.Equal(new[] { "Total||60|7|", "Avg||20|2.33|" }, Cells(cut, "tfoot tr"));
        Assert.Empty(cut.FindAll("tbody tr.sum"));
        cut.FindAll("tbody tr.canOpen")[1].Click();
        // The callback gets the very object from Rows, not a copy.
        Assert.Same(Rows[1], opened);
    }

    [Fact]
    public void DataGrid_SearchesOnlyTheSearchableColumns()
    {
        var cut = Grid();
        // Search ignores case, so "BO" finds Bob, and looks only at Name, so the Team value "Red"
        // matches no row.
        cut.Find(".searchLine input").Input("BO");
        Assert.Equal(new[] { "Bob|Blue|20|2.5" }, Cells(cut, "tbody tr:not(.groupHeader)"));
        cut.Find(".searchLine input").Input("Red");
        Assert.Empty(cut.FindAll("tbody tr"));
    }

    [Fact]
    public void DataGrid_GroupingAddsGroupHeadersWithSumAndAverageRows()
    {
        var cut = Grid();
        // Clicking the Team grouping turns it on: the button becomes btnPrimary and rows split
        // under Red and Blue headers.
        cut.Find(".groupingLine button").Click();

        Assert.Contains("btnPrimary", cut.Find(".groupingLine button").ClassName);
        Assert.Equal(new[] { "Red", "Blue" }, cut.FindAll("tr.groupHeader").Select(x => x.TextContent));
        // Red holds Ann and Cid: sums 10+30 = 40 and 1.5+3 = 4.5, averages 40/2 = 20 and 4.5/2 =
        // 2.25; Blue holds only Bob.
        Assert.Equal(new[] { "Sum||40|4.5|", "Sum||20|2.5|" }, Cells(cut, "tbody tr.sum"));
        Assert.Equal(new[] { "Avg||20|2.25|", "Avg||20|2.5|" }, Cells(cut, "tbody tr.avg"));
        cut.Find(".groupingLine button").Click();
        Assert.Empty(cut.FindAll("tbody tr.sum"));

        // Grouping still works when ActiveGroupings is null.
        var withoutActiveGroupings = Grid(activeGroupings: false);
        withoutActiveGroupings.Find(".groupingLine button").Click();
        Assert.Equal(new[] { "Red", "Blue" }, withoutActiveGroupings.FindAll("tr.groupHeader").Select(x => x.TextContent));
    }

    [Fact]
    public void DataGrid_PanelLayoutAndImageColumnsShowImages()
    {
        var panel = Grid(p => p.Add(x => x.ShowHeaderAndFooter, false).Add(x => x.ImageColumns, new List<string> { "Team" })
            .Add(x => x.GetHeading, r => r.Name).Add(x => x.GetSubHeading, r => r.Team));
        // With ShowHeaderAndFooter off the grid switches to panels: no head, foot, grouping line
        // or group headers, and GetHeading names each panel.
        Assert.Contains("tableWithPanelCell", panel.Find("table").ClassName);
        Assert.Empty(panel.FindAll("thead, tfoot, .groupingLine, tr.groupHeader"));
        Assert.Equal(new[] { "Ann", "Bob", "Cid" }, panel.FindAll("p.name").Select(x => x.TextContent));
        // An image column's value goes into the host name of a w3s.link IPFS address, here the
        // Team Red of the first row.
        Assert.Equal("https://Red.ipfs.w3s.link", panel.Find("img.profile-pic").GetAttribute("src"));

        var table = Grid(p => p.Add(x => x.ImageColumns, new List<string> { "Team" }));
        // In table layout the image sits in the cell; the second row gives Blue.
        Assert.Equal("https://Blue.ipfs.w3s.link", table.FindAll("td img.socialProfileImage")[1].GetAttribute("src"));
    }

    [Fact]
    public void DataGrid_GetPropertyValueFollowsNestedAndIndexedPaths()
    {
        var row = new Row { Name = "Ann", Tags = { "x", "y" }, Boss = new Row { Name = "Bea", Tags = { "z" } } };

        Assert.Equal("Bea", DataGrid<Row>.GetPropertyValue(row, "Boss.Name"));
        // Path steps match property names ignoring case, so tags finds Tags, and [1] indexes the
        // list.
        Assert.Equal("y", DataGrid<Row>.GetPropertyValue(row, "tags[1]"));
        Assert.Equal("z", DataGrid<Row>.GetPropertyValue(row, "Boss.Tags[0]"));
        // An unknown name or a null step along the path gives null rather than throwing.
        Assert.Null(DataGrid<Row>.GetPropertyValue(row, "Missing"));
        Assert.Null(DataGrid<Row>.GetPropertyValue(new Row(), "Boss.Name"));
        var cut = Grid(rows: new List<Row> { row, new Row { Name = "Cy" } }, columns: new List<string> { "Name", "Boss.Name" });
        // Dotted paths also work as column names; Cy has no Boss, so its cell is empty.
        Assert.Equal(new[] { "Ann|Bea", "Cy|" }, Cells(cut, "tbody tr:not(.groupHeader)"));
    }
}
