// Stand-in for the 鹰眼打印 remote-printing desktop client, a whole other program whose code is
// not in this project. The setup embeds this exe as its app: a window that shows the folder it
// runs from, nothing more.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HawkEyePrint
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Form form = new Form();
            form.Text = "鹰眼打印";
            form.ClientSize = new Size(480, 120);
            Label folderLabel = new Label();
            folderLabel.Text = AppDomain.CurrentDomain.BaseDirectory;
            folderLabel.Dock = DockStyle.Fill;
            folderLabel.TextAlign = ContentAlignment.MiddleCenter;
            form.Controls.Add(folderLabel);
            Application.Run(form);
        }
    }
}
