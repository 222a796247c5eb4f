using System.Windows;

namespace TKProf_Analyzer
{
    public partial class App : Application
    {
    }
}
