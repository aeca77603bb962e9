/*
 * A form whose title shows the application's product name, or stays empty.
 */
using System.Windows.Forms;

namespace CommonUI.Components
{
    public class AfWindow : AfForm
    {
        public AfWindow()
        {
            Text = Application.ProductName ?? string.Empty;
        }
    }
}
