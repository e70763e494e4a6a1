using System.Windows;

namespace PerakendeTakip.Client;

public partial class App : Application
{
}
