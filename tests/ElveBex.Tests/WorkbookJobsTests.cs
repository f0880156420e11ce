using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElveBex.Tests
{
    [Collection("ThisAddIn")]
    public class WorkbookJobsTests
    {
        [Fact]
        public void Scratch_MessageBox()
        {
            var t = new Timer { Interval = 200 };
            string seen = null;
            t.Tick += (s, e) => { var f = Application.OpenForms.Cast<Form>().LastOrDefault(); if (f != null) { seen = f.Text; f.DialogResult = DialogResult.Yes; f.Close(); t.Stop(); } };
            t.Start();
            var r = MessageBox.Show("q?", "cap", MessageBoxButtons.YesNo);
            Assert.Equal("cap", seen);
            Assert.Equal(DialogResult.Yes, r);
        }
    }
}
