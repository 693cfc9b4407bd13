/*
 * Checks two behaviours of the GIF options dialog: the resize factor comes from whichever resize
 * radio button is checked, 0.5 by default, and the default output name in the Personal folder
 * steps past a clipN.gif that already exists.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MovieToAniGIF.Tests
{
    public class AniOptFormTests
    {
        [Fact]
        public void ResizeFactorFollowsTheCheckedButton()
        {
            using (AniOptForm form = new AniOptForm())
            {
                Assert.Equal(0.5f, form.ResizeFactor);
                MainFormTests.Field<RadioButton>(form, "rbResize25").Checked = true;
                Assert.Equal(0.25f, form.ResizeFactor);
                MainFormTests.Field<RadioButton>(form, "rbResize100").Checked = true;
                Assert.Equal(1.0f, form.ResizeFactor);
            }
        }

        [Fact]
        public void DefaultOutputNameSkipsAnExistingClip()
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Finds the first free clipN.gif and creates it, so the form, once shown, should
            // suggest clip(N+1).gif; the finally block removes the file even if the check fails.
            int n = 1;
            while (File.Exists(Path.Combine(docs, "clip" + n + ".gif")))
                n++;
            string taken = Path.Combine(docs, "clip" + n + ".gif");
            File.WriteAllText(taken, "");
            try
            {
                using (AniOptForm form = new AniOptForm())
                {
                    form.Show();
                    Assert.Equal(docs + "\\clip" + (n + 1) + ".gif", form.OutputFileName);
                }
            }
            finally
            {
                File.Delete(taken);
            }
        }
    }
}
