/*
 * A TabControl that hides its tab strip at run time and shows normal tabs in the designer. At run
 * time it fixes the tab item height at one pixel. It also enlarges the display rectangle that the
 * native control reports, so the pages cover the strip and the border. ApplyVisualMode runs again
 * on handle creation, parent change and control add because the design-mode check depends on Site
 * and Parent, which may be unset in the constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ElveBex.SelectorElem;
using ElveBex.DraroTro;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    public class HiddenTabsTabControl : TabControl
    {
        /// <summary>
        /// This is the native tab-control message that converts between the window rectangle and
        /// the page display area.
        /// </summary>
        private const int TCM_ADJUSTRECT = 0x1328;

        /// <summary>
        /// Sequential layout matches the native RECT, so the message's LParam can be marshaled in
        /// and out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        public HiddenTabsTabControl()
        {
            ApplyVisualMode();
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            ApplyVisualMode();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            ApplyVisualMode();
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            ApplyVisualMode();
        }

        protected override void WndProc(ref Message m)
        {
            // The base call runs first so that the native control fills in the rectangle before it
            // is widened.
            base.WndProc(ref m);

            if (m.Msg == TCM_ADJUSTRECT && !IsInDesignMode())
            {
                RECT rc = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));

                // Example: a reported area of (4,6,796,396) becomes (0,0,800,400), the whole
                // control.
                rc.Left -= 4;
                rc.Top -= 6;
                rc.Right += 4;
                rc.Bottom += 4;

                Marshal.StructureToPtr(rc, m.LParam, true);
            }
        }

        private void ApplyVisualMode()
        {
            if (IsInDesignMode())
            {
                Appearance = TabAppearance.Normal;
                SizeMode = TabSizeMode.Normal;
                Multiline = false;
            }
            else
            {
                Appearance = TabAppearance.Normal;
                // A fixed one-pixel item height makes the tab strip nearly invisible.
                ItemSize = new Size(0, 1);
                SizeMode = TabSizeMode.Fixed;
                Multiline = true;
            }
        }

        private bool IsInDesignMode()
        {
            // LicenseManager covers designer use during construction, before Site is assigned.
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime ||
                   (Site != null && Site.DesignMode) ||
                   (Parent != null && Parent.Site != null && Parent.Site.DesignMode);
        }
    }
}
