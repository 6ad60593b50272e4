/*
 * Converts between chart XML and ChartModel in both directions. Read takes the first chart-type
 * element in the first plot area and maps its name to a ChartKind. It then turns each series'
 * indexed points into a name, category labels and numbers. Write builds a new chartSpace from a
 * ChartModel: Series produces each series element, and Axes produces the axis pair for line and
 * bar charts. The Value helper creates the many elements that hold a single val attribute, and
 * Palette colors series and pie slices by index.
 */
using System.Globalization;
using System.Xml.Linq;
using TriEdit.Core.Documents;

namespace TriEdit.Core.FileFormats;

internal static class ChartXml
{
    /// <summary>
    /// Eight hex RGB colors picked by index modulo the length, so a ninth series reuses the first
    /// color.
    /// </summary>
    public static readonly string[] Palette ="4472C4 ED7D31 A5A5A5 FFC000 5B9BD5 70AD47 264478 9E480E".Split();

    public static ChartModel? Read(XDocument xml)
    {
        var plot=xml.Descendants(OpenXmlNames.C+"plotArea").FirstOrDefault();
        if(plot is null)return null;
        // Only the first child whose name ends in Chart is read, so any further chart groups in a
        // combined plot are ignored.
        var chartNode=plot.Elements().FirstOrDefault(element=>element.Name.LocalName.EndsWith("Chart",StringComparison.Ordinal));
        if(chartNode is null)return null;
        // Any unlisted chart element, such as area or scatter, reads as Line, and a bar chart is
        // Bar only when barDir is exactly bar.
        var kind=chartNode.Name.LocalName switch
        {
            "barChart" or "bar3DChart"=>OpenXmlNames.Attr(chartNode.Element(OpenXmlNames.C+"barDir"),"val")=="bar"?ChartKind.Bar:ChartKind.Column,
            "pieChart" or "pie3DChart" or "doughnutChart" or "ofPieChart"=>ChartKind.Pie,
            _=>ChartKind.Line
        };
        var categories=new List<string>();
        var series=new List<ChartSeries>();
        foreach(var item in chartNode.Elements(OpenXmlNames.C+"ser"))
        {
            // Without tx text the name is numbered by position, so the third series becomes Series
            // 3.
            var name=item.Element(OpenXmlNames.C+"tx")?.Descendants(OpenXmlNames.C+"v").FirstOrDefault()?.Value??$"Series {series.Count+1}";
            var cats=Points(item.Element(OpenXmlNames.C+"cat"));
            var values=Points(item.Element(OpenXmlNames.C+"val"));
            // Categories come only from the first series that has any, and later series' category
            // lists are not compared.
            if(categories.Count==0)categories.AddRange(cats);
            var count=Math.Max(categories.Count,values.Count);
            // Each series is padded to the category count, and missing or unparseable entries read
            // as 0: with categories a, b, c and values 4 and x, the result is 4, 0, 0.
            var parsed=Enumerable.Range(0,count).Select(index=>index<values.Count&&double.TryParse(values[index],NumberStyles.Float,CultureInfo.InvariantCulture,out var value)?value:0d).ToArray();
            series.Add(new ChartSeries(name,parsed));
        }
        // When a series outruns the category list, numbered labels fill the gap, so two categories
        // a, b and four values give a, b, 3, 4.
        var maxValues=series.Count==0?0:series.Max(item=>item.Values.Count);
        while(categories.Count<maxValues)categories.Add((categories.Count+1).ToString(CultureInfo.InvariantCulture));
        // All a:t runs under the chart title are joined with no separator, giving an empty string
        // when there is no title.
        var title=string.Concat(xml.Root?.Element(OpenXmlNames.C+"chart")?.Element(OpenXmlNames.C+"title")?.Descendants(OpenXmlNames.A+"t")?.Select(text=>text.Value)??Array.Empty<string>());
        return new(kind,title,categories,series);
    }

    /// <summary>
    /// Places each pt text at its idx, searching pt at any depth, so both cached references and
    /// literals are read. Gaps stay empty, so idx 0 and 2 give a, empty, c. A missing idx counts as
    /// 0, and a later duplicate overwrites an earlier one.
    /// </summary>
    private static List<string> Points(XElement? data)
    {
        if(data is null)return [];
        var points=data.Descendants(OpenXmlNames.C+"pt").Select(point=>(Index:OpenXmlNames.IntAttr(point,"idx")??0,Value:point.Element(OpenXmlNames.C+"v")?.Value??string.Empty)).ToList();
        if(points.Count==0)return [];
        var output=Enumerable.Repeat(string.Empty,points.Max(point=>point.Index)+1).ToList();
        foreach(var point in points)if(point.Index>=0)output[point.Index]=point.Value;
        return output;
    }

    public static XDocument Write(ChartModel chart)
    {
        var plot=new XElement(OpenXmlNames.C+"plotArea",new XElement(OpenXmlNames.C+"layout"));
        // With no series, a zero-valued Series 1 with one value per category is written, so the
        // chart group still has a ser child.
        var series=chart.Series.Count==0 ? new[] { new ChartSeries("Series 1", chart.Categories.Select(_=>0d).ToArray()) } : chart.Series;
        switch(chart.Kind)
        {
            case ChartKind.Pie:
                // Pie writes only the first series and no axes.
                var pie=new XElement(OpenXmlNames.C+"pieChart",Value("varyColors","1"),series.Take(1).Select((item,index)=>Series(item,index,chart,pie:true)),Value("firstSliceAng","0"));plot.Add(pie);break;
            case ChartKind.Line:
                // These axId values must match the ids Axes writes, because that is how the chart
                // group links to its axes.
                var line=new XElement(OpenXmlNames.C+"lineChart",Value("grouping","standard"),Value("varyColors","0"),series.Select((item,index)=>Series(item,index,chart,line:true)),Value("marker","1"),Value("axId","50010001"),Value("axId","50010002"));plot.Add(line,Axes());break;
            default:
                // Bar and Column both land here, and only Bar changes barDir and the axis
                // positions.
                var bar=new XElement(OpenXmlNames.C+"barChart",Value("barDir",chart.Kind==ChartKind.Bar?"bar":"col"),Value("grouping","clustered"),Value("varyColors","0"),series.Select((item,index)=>Series(item,index,chart)),Value("gapWidth","150"),Value("axId","50010001"),Value("axId","50010002"));plot.Add(bar,Axes(chart.Kind==ChartKind.Bar));break;
        }
        // The title element appears only for a non-blank title, and autoTitleDeleted is 1
        // otherwise.
        var root=new XElement(OpenXmlNames.C+"chartSpace",new XAttribute(XNamespace.Xmlns+"c",OpenXmlNames.C.NamespaceName),new XAttribute(XNamespace.Xmlns+"a",OpenXmlNames.A.NamespaceName),new XAttribute(XNamespace.Xmlns+"r",OpenXmlNames.R.NamespaceName),Value("roundedCorners","0"),new XElement(OpenXmlNames.C+"chart",string.IsNullOrWhiteSpace(chart.Title)?null:new XElement(OpenXmlNames.C+"title",new XElement(OpenXmlNames.C+"tx",new XElement(OpenXmlNames.C+"rich",new XElement(OpenXmlNames.A+"bodyPr"),new XElement(OpenXmlNames.A+"lstStyle"),new XElement(OpenXmlNames.A+"p",new XElement(OpenXmlNames.A+"r",new XElement(OpenXmlNames.A+"t",chart.Title))))),Value("overlay","0")),Value("autoTitleDeleted",string.IsNullOrWhiteSpace(chart.Title)?"1":"0"),plot,new XElement(OpenXmlNames.C+"legend",Value("legendPos","b"),Value("overlay","0")),Value("plotVisOnly","1"),Value("dispBlanksAs","gap")));
        return new(new XDeclaration("1.0","UTF-8","yes"),root);
    }

    /// <summary>
    /// Children are added in the schema's order: spPr and marker, then cat and val, then smooth.
    /// </summary>
    private static XElement Series(ChartSeries series,int index,ChartModel chart,bool pie=false,bool line=false)
    {
        // Series color cycles by series index, and pie slices use point index instead.
        var color=Palette[index%Palette.Length];
        var xml=new XElement(OpenXmlNames.C+"ser",Value("idx",index.ToString(CultureInfo.InvariantCulture)),Value("order",index.ToString(CultureInfo.InvariantCulture)),new XElement(OpenXmlNames.C+"tx",new XElement(OpenXmlNames.C+"v",series.Name)));
        if(line)
        {
            // Line series get a colored 28575 EMU outline and circle markers.
            xml.Add(new XElement(OpenXmlNames.C+"spPr",new XElement(OpenXmlNames.A+"ln",new XAttribute("w","28575"),new XElement(OpenXmlNames.A+"solidFill",new XElement(OpenXmlNames.A+"srgbClr",new XAttribute("val",color))))));
            xml.Add(new XElement(OpenXmlNames.C+"marker",Value("symbol","circle"),Value("size","5")));
        }
        else if(!pie)
        {
            xml.Add(new XElement(OpenXmlNames.C+"spPr",new XElement(OpenXmlNames.A+"solidFill",new XElement(OpenXmlNames.A+"srgbClr",new XAttribute("val",color)))));
            xml.Add(Value("invertIfNegative","0"));
        }
        else
        {
            // Each pie point gets its own dPt fill, so slice i takes Palette[i % 8].
            for(var i=0;i<series.Values.Count;i++)
                xml.Add(new XElement(OpenXmlNames.C+"dPt",Value("idx",i.ToString(CultureInfo.InvariantCulture)),Value("bubble3D","0"),new XElement(OpenXmlNames.C+"spPr",new XElement(OpenXmlNames.A+"solidFill",new XElement(OpenXmlNames.A+"srgbClr",new XAttribute("val",Palette[i%Palette.Length]))))));
        }
        var categories=chart.Categories;
        // Categories and values are written as literals, each with its own ptCount, so their
        // lengths may differ.
        xml.Add(new XElement(OpenXmlNames.C+"cat",new XElement(OpenXmlNames.C+"strLit",Value("ptCount",categories.Count.ToString(CultureInfo.InvariantCulture)),categories.Select((category,point)=>new XElement(OpenXmlNames.C+"pt",new XAttribute("idx",point),new XElement(OpenXmlNames.C+"v",category))))));
        xml.Add(new XElement(OpenXmlNames.C+"val",new XElement(OpenXmlNames.C+"numLit",new XElement(OpenXmlNames.C+"formatCode","General"),Value("ptCount",series.Values.Count.ToString(CultureInfo.InvariantCulture)),series.Values.Select((value,point)=>new XElement(OpenXmlNames.C+"pt",new XAttribute("idx",point),new XElement(OpenXmlNames.C+"v",value.ToString(CultureInfo.InvariantCulture)))))));
        if(line)xml.Add(Value("smooth","0"));
        return xml;
    }

    /// <summary>
    /// The two axes point at each other through crossAx, and horizontalBars moves categories to the
    /// left and values to the bottom.
    /// </summary>
    private static IEnumerable<XElement> Axes(bool horizontalBars=false)
    {
        yield return new XElement(OpenXmlNames.C+"catAx",Value("axId","50010001"),new XElement(OpenXmlNames.C+"scaling",Value("orientation","minMax")),Value("delete","0"),Value("axPos",horizontalBars?"l":"b"),new XElement(OpenXmlNames.C+"numFmt",new XAttribute("formatCode","General"),new XAttribute("sourceLinked","1")),Value("majorTickMark","none"),Value("minorTickMark","none"),Value("tickLblPos","nextTo"),Value("crossAx","50010002"),Value("crosses","autoZero"),Value("auto","1"),Value("lblAlgn","ctr"),Value("lblOffset","100"),Value("noMultiLvlLbl","0"));
        yield return new XElement(OpenXmlNames.C+"valAx",Value("axId","50010002"),new XElement(OpenXmlNames.C+"scaling",Value("orientation","minMax")),Value("delete","0"),Value("axPos",horizontalBars?"b":"l"),new XElement(OpenXmlNames.C+"majorGridlines",new XElement(OpenXmlNames.C+"spPr",new XElement(OpenXmlNames.A+"ln",new XAttribute("w","9525"),new XElement(OpenXmlNames.A+"solidFill",new XElement(OpenXmlNames.A+"srgbClr",new XAttribute("val","D9D9D9")))))),new XElement(OpenXmlNames.C+"numFmt",new XAttribute("formatCode","General"),new XAttribute("sourceLinked","1")),Value("majorTickMark","none"),Value("minorTickMark","none"),Value("tickLblPos","nextTo"),Value("crossAx","50010001"),Value("crosses","autoZero"),Value("crossBetween","between"));
    }
    private static XElement Value(string name,string value)=>new(OpenXmlNames.C+name,new XAttribute("val",value));
}
