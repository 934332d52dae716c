namespace QuavoVel;

public partial class App : System.Windows.Application
{
}
