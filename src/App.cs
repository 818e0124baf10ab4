/*
 * Defines the application class; its one window hosts the shell and carries the title shown for
 * the app.
 */
namespace MissileCommand
{
    public partial class App : global::Microsoft.Maui.Controls.Application
    {
        public App()
        {
            this.InitializeComponent();
        }

        protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState? activationState)
            => new Microsoft.Maui.Controls.Window(new AppShell()) { Title = "Missile Command" };
    }
}
