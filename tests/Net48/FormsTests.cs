using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Tool;
using Xunit;

public class FormsTests
{
    [Fact]
    public void CentresAndTellsShowing()
    {
        using (Form parent = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(100, 200), Size = new Size(400, 300) })
        using (Form child = new Form { Size = new Size(200, 100) })
        {
            WindowHelper.MoveWindowToCenter(child, parent);
            Assert.Equal(new Point(200, 300), child.Location);
            Assert.False(WindowHelper.IsWindowShowing(null));
            Assert.True(WindowHelper.IsWindowShowing(child));
            Assert.False(WindowHelper.IsWindowShowingDialog(child));
            parent.Show();
            Assert.True(WindowHelper.IsWindowShowingDialog(parent));
            parent.Hide();
            Assert.False(WindowHelper.IsWindowShowingDialog(parent));
            child.Dispose();
            Assert.False(WindowHelper.IsWindowShowing(child));
            Assert.False(WindowHelper.IsWindowShowingDialog(child));
        }
    }

    [Fact]
    public void FillsPortComboBox()
    {
        using (ComboBox comboBox = new ComboBox())
        {
            Environment.SetEnvironmentVariable("PNP_ENTITIES", "USB-SERIAL CH340 (COM3);Intel(R) USB 3.0 eXtensible Host Controller;USB-SERIAL CH340 (COM12)");
            SerialHelper.FillPortNameToCombox(comboBox);
            Assert.Equal(new object[] { "COM3", "COM12" }, comboBox.Items.Cast<object>());
            Assert.Equal("COM3", comboBox.SelectedItem);
            Environment.SetEnvironmentVariable("PNP_ENTITIES", "Intel(R) USB 3.0 eXtensible Host Controller");
            SerialHelper.FillPortNameToCombox(comboBox);
            Assert.Empty(comboBox.Items);
            Assert.Equal(-1, comboBox.SelectedIndex);
        }
    }
}
