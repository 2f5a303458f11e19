using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TotalDelete {
/// <summary>
/// A flat rounded button that paints itself. Primary fills blue and Danger fills red; otherwise it
/// is white with a grey outline. Glyph names an Icons drawing placed before the text.
/// </summary>
internal class UiButton : Button {
    public bool Primary;
    public bool Danger;
    public string Glyph;
    public UiButton() {
        SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|
            ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);
        Cursor=Cursors.Hand;
    }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g=e.Graphics;
        g.Clear(Parent!=null?Parent.BackColor:Theme.Surface);
        g.SmoothingMode=SmoothingMode.AntiAlias;
        bool filled=Primary||Danger;
        // A disabled button keeps its shape but loses its colour, so it reads as unavailable.
        Color back=!filled?Color.White:Enabled?(Danger?Theme.Danger:Theme.Blue):Theme.Line;
        Color ink=filled?Color.White:Enabled?Theme.Ink:Theme.Idle;
        Rectangle r=new Rectangle(0,0,Width-1,Height-1);
        using(GraphicsPath path=Theme.Rounded(r,Theme.S(6))) {
            using(SolidBrush fill=new SolidBrush(back)) g.FillPath(fill,path);
            if(!filled||Focused) using(Pen edge=new Pen(Focused?Theme.Blue:Theme.Line)) g.DrawPath(edge,path);
        }
        // The glyph is as high as the font's line, centred with the text as one block.
        Size text=TextRenderer.MeasureText(Text,Font);
        int icon=string.IsNullOrEmpty(Glyph)?0:Font.Height;
        int gap=icon>0&&Text.Length>0?Theme.S(8):0;
        int x=(Width-icon-gap-text.Width)/2;
        if(icon>0) Icons.Draw(g,Glyph,new Rectangle(x,(Height-icon)/2,icon,icon),ink);
        TextRenderer.DrawText(g,Text,Font,new Rectangle(x+icon+gap,0,text.Width+1,Height),ink,
            TextFormatFlags.VerticalCenter|TextFormatFlags.Left|TextFormatFlags.NoPadding);
    }
}
}
