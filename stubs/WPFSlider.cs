// Stand-in for RM.Friendly.WPFStandardControls.WPFSlider, the remote handle to a WPF slider of the
// speech editor; no registry here serves that package, and nothing calls a member of it.
namespace RM.Friendly.WPFStandardControls
{
    public class WPFSlider
    {
    }
}
