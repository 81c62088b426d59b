using System.Windows;

namespace DalleRio;

public partial class App : Application
{
}
