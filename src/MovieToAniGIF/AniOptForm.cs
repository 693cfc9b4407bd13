/*
 * Dialog that collects an output GIF path and a frame scale factor. On load it proposes an unused
 * numbered file name in the user's documents folder, which Browse can replace. Callers read
 * OutputFileName and ResizeFactor once the dialog closes with OK or Cancel.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace MovieToAniGIF
{
    public partial class AniOptForm : Form
    {
        public AniOptForm()
        {
            InitializeComponent();
        }

        private void AniOptForm_Load(object sender, EventArgs e)
        {
            string myDocsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string filename = "";
            
            int i = 1;
            // Tries clip1.gif, clip2.gif and so on until a name does not exist yet; if clip1 and
            // clip2 exist, the box shows clip3.gif.
            do
            {
                filename = String.Format("{0}\\clip{1}.gif", myDocsFolder,i);
                i++;
            } while (File.Exists(filename));

            tbOutputFile.Text = filename;
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();

            dlg.Filter = "GIF Files|*.gif";
            dlg.DefaultExt = "gif";
            dlg.AddExtension = true;
            
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                tbOutputFile.Text = dlg.FileName;
            }
            // Disposed whether or not the user picked a file.
            dlg.Dispose();
        }

        public string OutputFileName
        {
            get { return tbOutputFile.Text; }
        }

        public float ResizeFactor
        {
            get
            {
                // Anything other than 100% or 25% falls back to 0.5, which matches the designer's
                // default 50% choice.
                if(rbResize100.Checked)
                    return 1.0f;
                else if(rbResize25.Checked)
                    return 0.25f;
                else
                    return 0.5f;
            }
        }
    }
}
