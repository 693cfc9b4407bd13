using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MovieToAniGIF.Tests
{
    public class MainFormTests
    {
        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void StartShowsTheMainWindowWithItsResources()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                Assert.Equal("Movie to Animated GIF", form.Text);
                Assert.NotNull(Field<ToolStripButton>(form, "tsbOpen").Image);
                Assert.NotNull(Field<ToolStripButton>(form, "tsbAbout").Image);
                Assert.False(Field<ToolStripSplitButton>(form, "tssbSave").Enabled);
            }
        }
    }
}
