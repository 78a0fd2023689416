using System.Windows;

namespace QuavoNor;

public partial class App : Application
{
}
