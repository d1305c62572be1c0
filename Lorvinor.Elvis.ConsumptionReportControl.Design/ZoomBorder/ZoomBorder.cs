using System.Windows.Controls;

namespace ZoomBorder
{
    /// <summary>
    /// The zoomable border of the consumption report control: a plain WPF Border, since nothing in
    /// this assembly calls more of it. MetaData.cs names it ZoomBorder.ZoomBorder, hence the class
    /// of the same name inside namespace ZoomBorder.
    /// </summary>
    public class ZoomBorder : Border
    {
    }
}
