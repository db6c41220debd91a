// Stand-in for Excel's ChartObjects, ChartObject, Chart and ChartEvents_Event
// (Microsoft.Office.Interop.Excel). As in Excel's interop, ChartStyle and ChartColor are
// objects, and the Activate event is reached through ChartEvents_Event. A new chart has
// Excel's default style 201 and colour 10; Activate makes the chart active and raises the event.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void ChartEvents_ActivateEventHandler();

    public interface ChartEvents_Event
    {
        event ChartEvents_ActivateEventHandler Activate;
    }

    public class ChartObjects : IEnumerable
    {
        private readonly Worksheet worksheet;
        internal readonly List<ChartObject> items = new List<ChartObject>();

        internal ChartObjects(Worksheet worksheet)
        {
            this.worksheet = worksheet;
        }

        public int Count => items.Count;

        public ChartObject Item(object Index)
        {
            return items[(int)Index - 1];
        }

        /// <summary>
        /// Left, Top, Width and Height are ignored in this stub, whereas Excel positions and sizes
        /// the new chart by them.
        /// </summary>
        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            ChartObject chartObject = new ChartObject(worksheet, this);
            items.Add(chartObject);
            return chartObject;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ChartObject
    {
        private readonly ChartObjects owner;

        internal ChartObject(Worksheet worksheet, ChartObjects owner)
        {
            this.owner = owner;
            Chart = new Chart(worksheet, this);
        }

        public Chart Chart { get; }

        public object Delete()
        {
            owner.items.Remove(this);
            if (Chart.Worksheet.Parent.ActiveChart == Chart)
            {
                Chart.Worksheet.Parent.ActiveChart = null;
            }
            return true;
        }
    }

    public class Chart : ChartEvents_Event
    {
        private ChartEvents_ActivateEventHandler activateHandlers;

        internal Chart(Worksheet worksheet, ChartObject parent)
        {
            Worksheet = worksheet;
            Parent = parent;
        }

        internal Worksheet Worksheet { get; }
        public object Parent { get; }
        public XlChartType ChartType { get; set; } = XlChartType.xlColumnClustered;
        public object ChartStyle { get; set; } = 201;
        public object ChartColor { get; set; } = 10;

        /// <summary>The quick layout last applied, 0 before any.</summary>
        public int Layout { get; private set; }

        /// <summary>The range last given to SetSourceData.</summary>
        public Range SourceData { get; private set; }

        event ChartEvents_ActivateEventHandler ChartEvents_Event.Activate
        {
            add { activateHandlers += value; }
            remove { activateHandlers -= value; }
        }

        public void Activate()
        {
            Worksheet.Parent.ActiveChart = this;
            activateHandlers?.Invoke();
        }

        /// <summary>
        /// Only records the range in this stub, ignoring PlotBy, whereas Excel replots the chart's
        /// series from the range.
        /// </summary>
        public void SetSourceData(Range Source, object PlotBy = null)
        {
            SourceData = Source;
        }

        /// <summary>
        /// The ChartType argument is ignored in this stub; Excel also changes the chart's type when
        /// it is given.
        /// </summary>
        public void ApplyLayout(int Layout, object ChartType)
        {
            this.Layout = Layout;
        }
    }
}
