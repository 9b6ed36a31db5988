// Stands in for FontAwesome.WPF: the icons JallaLor's XAML names.
namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        Spinner,
        Refresh
    }
}
