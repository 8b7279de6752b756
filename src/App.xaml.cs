namespace ScreenRecorder;

public partial class App : System.Windows.Application
{
}
