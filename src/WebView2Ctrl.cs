using System.Windows.Forms;

namespace claedge
{
    public partial class WebView2Ctrl : UserControl
    {
    }
}
