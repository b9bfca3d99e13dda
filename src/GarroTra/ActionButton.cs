/*
 * Draws a rounded gradient button with centered single-line text and a focus rectangle, instead of
 * the system look. Mouse enter and leave set a hover flag, and each of these events and each focus
 * change invalidates the control so OnPaint redraws with the new state. The soft flag is fixed at
 * construction and selects a lighter color pair.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarroTra {
    internal sealed class ActionButton : Button {
        private readonly bool soft;
        private bool hovered;
        /// <summary>
        /// UserPaint together with AllPaintingInWmPaint and double buffering sends all painting
        /// through OnPaint in one buffered pass, with no separate background erase.
        /// </summary>
        public ActionButton(bool soft){this.soft=soft; this.SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
        protected override void OnMouseEnter(EventArgs args){base.OnMouseEnter(args); hovered=true; this.Invalidate();}
        protected override void OnMouseLeave(EventArgs args){base.OnMouseLeave(args); hovered=false; this.Invalidate();}
        protected override void OnGotFocus(EventArgs args){base.OnGotFocus(args); this.Invalidate();}
        protected override void OnLostFocus(EventArgs args){base.OnLostFocus(args); this.Invalidate();}
        protected override void OnPaint(PaintEventArgs args){
            // Under 2 pixels the rounded outline would have no interior, so nothing is drawn.
            if(this.Width<2||this.Height<2)return;
            // A disabled button uses Surface for both gradient ends, which gives a flat fill.
            Color baseColor=this.Enabled?(soft?Color.FromArgb(96,222,245):Theme.Accent):Theme.Surface;
            Color lightColor=this.Enabled?(soft?Color.FromArgb(156,241,255):Color.FromArgb(96,231,252)):Theme.Surface;
            // Hover lightens only the top gradient color, by 20 percent.
            if(this.Enabled&&hovered)lightColor=ControlPaint.Light(lightColor,0.20F);
            // Clearing to the parent's color fills the corners that lie outside the rounded path.
            args.Graphics.Clear(Parent.BackColor); args.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            using(GraphicsPath path=Theme.Rounded(new Rectangle(0,0,Width-1,Height-1),4))using(LinearGradientBrush fill=new LinearGradientBrush(ClientRectangle,lightColor,baseColor,LinearGradientMode.Vertical))using(Pen border=new Pen(this.Enabled?Color.FromArgb(22,138,176):Theme.Line)){args.Graphics.FillPath(fill,path);args.Graphics.DrawPath(border,path);}
            TextRenderer.DrawText(args.Graphics,Text,Font,Rectangle.Inflate(ClientRectangle,-6,-3),this.Enabled?Theme.Ink:Theme.Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
            if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(args.Graphics,Rectangle.Inflate(ClientRectangle,-3,-3));
        }
    }

}
