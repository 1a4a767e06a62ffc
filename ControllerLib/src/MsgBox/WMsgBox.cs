/*
 * Builds a message window in code: a wrapping text block above an OK button that closes the
 * window. The caller still has to call Show or ShowDialog to display it.
 */
using Common;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ControllerLib.MsgBox
{
    /// <summary>
    /// 消息框：标题、消息文本和确定按钮
    /// </summary>
    public class WMsgBox : Window
    {
        public WMsgBox(string title, string message)
        {
            try
            {
                Title = title;
                Width = 360;
                // The width stays at 360 while the height follows the wrapped message, so long
                // text makes the window taller.
                SizeToContent = SizeToContent.Height;
                ResizeMode = ResizeMode.NoResize;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Topmost = true;
                // IsDefault lets the Enter key trigger the same Close as a click.
                Button btnOK = new Button() { Content = "OK", Width = 80, Margin = new Thickness(10), IsDefault = true };
                btnOK.Click += (s, e) => Close();
                StackPanel panel = new StackPanel();
                panel.Children.Add(new TextBlock() { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(15) });
                panel.Children.Add(btnOK);
                Content = panel;
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
    }
}
