using System.Windows;

namespace RenvaZa.Setup;

public partial class App : Application
{
}
