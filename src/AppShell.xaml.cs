/*
 * Shell whose layout comes from its XAML, loaded by the constructor.
 */
namespace MissileCommand
{
    public partial class AppShell : global::Microsoft.Maui.Controls.Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
