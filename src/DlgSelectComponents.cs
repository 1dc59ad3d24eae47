using System.Windows.Forms;

namespace TalveTix
{
    /// <summary>
    /// Only the type of a public field of DlgCustomInstallation; nothing here calls a member of it.
    /// </summary>
    public class DlgSelectComponents : Form
    {
    }
}
