/*
 * Empty Windows Forms window whose constructor only builds the designer layout.
 */
using System.Windows.Forms;

namespace CC30Workaround
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
