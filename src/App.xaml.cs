using System.Windows;

namespace CalveVan;

public partial class App : Application { }
