using System.Windows;

namespace WelsaVio.Launcher;

public partial class App : Application;
