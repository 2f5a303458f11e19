/*
 * Draws a small set of line icons by name into any rectangle, using the caller's color. Every
 * shape is written in coordinates of a 24×24 design grid. P and R map those coordinates into the
 * target rectangle, and Box draws grid-sized rounded frames through Theme.Rounded. Draw turns on
 * antialiasing, creates a pen, a fill brush and a white "cut" pen scaled to the box width, picks
 * the shape with a switch on the name, and then restores the caller's smoothing mode.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TotalDelete {
internal static class Icons {
    /// <summary>
    /// Turns flat x,y pairs on the 24-unit grid into points in b, scaling x by b.Width and y by
    /// b.Height, so a box that is not square stretches the icon. For example, with b at (10,20)
    /// sized 48×48, the pair (12,3) becomes (10+12·2, 20+3·2) = (34,26). An odd trailing value is
    /// dropped by the integer division.
    /// </summary>
    static PointF[] P(RectangleF b,params float[] xy) {
        PointF[] a=new PointF[xy.Length/2];
        for(int i=0;i<a.Length;i++) a[i]=new PointF(b.X+xy[2*i]*b.Width/24f,b.Y+xy[2*i+1]*b.Height/24f);
        return a;
    }
    /// <summary>
    /// Same grid mapping as P, applied to a rectangle: the origin is offset and scaled, and the
    /// width and height are only scaled.
    /// </summary>
    static RectangleF R(RectangleF b,float x,float y,float w,float h)
        { return new RectangleF(b.X+x*b.Width/24f,b.Y+y*b.Height/24f,w*b.Width/24f,h*b.Height/24f); }
    /// <summary>
    /// Rounds the mapped rectangle to whole pixels and scales the corner radius by b.Width/24,
    /// keeping it at least 1 so very small icons still get a valid corner. A radius of 2 in a
    /// 12-pixel box gives 1.
    /// </summary>
    static void Box(Graphics g,Pen pen,RectangleF b,float x,float y,float w,float h,float radius=2f) {
        RectangleF r=R(b,x,y,w,h);
        using(GraphicsPath path=Theme.Rounded(Rectangle.Round(r),
            (int)Math.Max(1,radius*b.Width/24f)))g.DrawPath(pen,path);
    }
    /// <summary>
    /// Names that match no case draw nothing and return without error. Shapes are stroked in color,
    /// except "ok" and "bad", which fill a disc in color and then stroke white marks over it.
    /// </summary>
    public static void Draw(Graphics g,string name,Rectangle box,Color color) {
        SmoothingMode old=g.SmoothingMode;
        g.SmoothingMode=SmoothingMode.AntiAlias;
        RectangleF box24=box;
        // Stroke widths grow with the box but have a floor. At 24 pixels the pen is 2.0 wide and
        // the cut pen 2.4. At 16 pixels box.Width/12 is about 1.33, so the 1.4 floor applies.
        using(Pen pen=new Pen(color,Math.Max(1.4f,box.Width/12f)))
        using(SolidBrush ink=new SolidBrush(color))
        using(Pen cut=new Pen(Color.White,Math.Max(1.6f,box.Width/10f)))
        {
            // Round caps and joins keep short strokes and polyline corners smooth at small sizes,
            // where butt or mitred ends would look jagged.
            pen.StartCap=pen.EndCap=cut.StartCap=cut.EndCap=LineCap.Round;
            pen.LineJoin=cut.LineJoin=LineJoin.Round;
            switch(name) {
            case "home":
                g.DrawLines(pen,P(box24,3,11,12,3.5f,21,11));
                g.DrawLines(pen,P(box24,5.5f,10,5.5f,20,18.5f,20,18.5f,10));
                g.DrawLines(pen,P(box24,10,20,10,14,14,14,14,20));
                break;
            case "search":
                g.DrawEllipse(pen,R(box24,4,4,13,13));
                g.DrawLines(pen,P(box24,15.5f,15.5f,20.5f,20.5f));
                break;
            case "folder":
                g.DrawPolygon(pen,P(box24,3,5.5f,9,5.5f,11.5f,8,21,8,21,
                    19,3,19));
                break;
            case "disk":
                g.DrawLines(pen,P(box24,3,13,6,5.5f,18,5.5f,21,13));
                Box(g,pen,box24,3,13,18,6.5f,1.5f);
                g.FillEllipse(ink,R(box24,16,15.3f,2,2));
                break;
            case "history":
                // GDI+ measures arc angles clockwise from the positive x axis because y grows
                // downward. Starting at 215° and sweeping 300° leaves a gap at the upper left,
                // where the arrowhead polyline sits.
                g.DrawArc(pen,R(box24,4,4,16,16),215,300);
                g.DrawLines(pen,P(box24,3,6,4.8f,10.2f,9,8.6f));
                g.DrawLines(pen,P(box24,12,8,12,12.4f,15,14.2f));
                break;
            case "wrench":
                g.DrawLines(pen,P(box24,4.5f,19.5f,13,11));
                g.DrawArc(pen,R(box24,12,4,8,8),-20,290);
                break;
            case "gear":
                g.DrawEllipse(pen,R(box24,9,9,6,6));
                g.DrawEllipse(pen,R(box24,5.5f,5.5f,13,13));
                // Draws eight spokes at 45° steps, from radius 6.5 (the outer ring) out to 9
                // around the grid center (12,12). For i=2, a=π/2, so the spoke runs from (12,18.5)
                // to (12,21), straight down on screen.
                for(int i=0;i<8;i++)
                {
                    double a=i*Math.PI/4;
                    g.DrawLines(pen,P(box24,12+6.5f*(float)Math.Cos(a),
                        12+6.5f*(float)Math.Sin(a),12+9*(float)Math.Cos(a),
                        12+9*(float)Math.Sin(a)));
                }
                break;
            case "eye":
                // Seven points form two cubic Bézier segments that share the point (21.5,12). The
                // upper segment and the lower segment together close the eye outline.
                g.DrawBeziers(pen,P(box24,2.5f,12,7,5,17,5,21.5f,12,17,
                    19,7,19,2.5f,12));
                g.DrawEllipse(pen,R(box24,9.2f,9.2f,5.6f,5.6f));
                break;
            case "hex":
                Box(g,pen,box24,3,6,18,12,2);
                g.DrawEllipse(pen,R(box24,6.3f,9.3f,3.4f,5.4f));
                g.DrawLines(pen,P(box24,12.5f,9.5f,12.5f,14.7f));
                g.DrawEllipse(pen,R(box24,15,9.3f,3.4f,5.4f));
                break;
            case "map":
                g.DrawPolygon(pen,P(box24,3,6.5f,9,4,15,6.5f,21,4,21,17.5f,
                    15,20,9,17.5f,3,20));
                g.DrawLines(pen,P(box24,9,4,9,17.5f));
                g.DrawLines(pen,P(box24,15,6.5f,15,20));
                break;
            case "dots":
                // Each dot is 3.2 units wide and is placed at cx−1.6 and y 10.4, so its center
                // lands exactly on (cx,12).
                float[] cx=new float[]{5,12,19};
                for(int i=0;i<cx.Length;i++)
                    g.FillEllipse(ink,R(box24,cx[i]-1.6f,10.4f,3.2f,3.2f));
                break;
            case "play":
                g.DrawPolygon(pen,P(box24,8,5,19,12,8,19));
                break;
            case "pause":
                g.DrawEllipse(pen,R(box24,3,3,18,18));
                g.DrawLines(pen,P(box24,10,8.5f,10,15.5f));
                g.DrawLines(pen,P(box24,14,8.5f,14,15.5f));
                break;
            case "stop":
                Box(g,pen,box24,6,6,12,12,2);
                break;
            case "refresh":
                g.DrawArc(pen,R(box24,4,4,16,16),-60,290);
                g.DrawLines(pen,P(box24,12.5f,2.2f,16.6f,5,13.4f,8.6f));
                break;
            case "image":
                Box(g,pen,box24,3,5,18,14,2);
                g.FillEllipse(ink,R(box24,7,8.3f,3,3));
                g.DrawLines(pen,P(box24,3.5f,17,9,12,13,15.5f,16,13,
                    20.5f,17));
                break;
            case "doc":
                // Uses the same folded-corner outline as "file", plus two horizontal text lines.
                g.DrawPolygon(pen,P(box24,6,3,14,3,19,8,19,21,6,21));
                g.DrawLines(pen,P(box24,14,3,14,8,19,8));
                g.DrawLines(pen,P(box24,9,13,16,13));
                g.DrawLines(pen,P(box24,9,17,16,17));
                break;
            case "file":
                g.DrawPolygon(pen,P(box24,6,3,14,3,19,8,19,21,6,21));
                g.DrawLines(pen,P(box24,14,3,14,8,19,8));
                break;
            case "video":
                Box(g,pen,box24,3,6,13,12,2);
                g.DrawPolygon(pen,P(box24,16,10.5f,21,7.5f,21,16.5f,16,
                    13.5f));
                break;
            case "archive":
                Box(g,pen,box24,3,4,18,4.5f,1);
                g.DrawLines(pen,P(box24,4.5f,8.5f,4.5f,20,19.5f,20,19.5f,
                    8.5f));
                g.DrawLines(pen,P(box24,10,12.5f,14,12.5f));
                break;
            case "filter":
                g.DrawPolygon(pen,P(box24,3.5f,5,20.5f,5,14,13,14,18.5f,
                    10,20.5f,10,13));
                break;
            case "shield":
                g.DrawPolygon(pen,P(box24,12,3,20,6,20,12,17.5f,17.5f,12,
                    21,6.5f,17.5f,4,12,4,6));
                g.DrawLines(pen,P(box24,8.5f,12,11,14.5f,15.5f,9.5f));
                break;
            case "usb":
                Box(g,pen,box24,7.5f,9,9,12,2);
                g.DrawLines(pen,P(box24,9.5f,9,9.5f,3.5f,14.5f,3.5f,14.5f,9));
                g.FillEllipse(ink,R(box24,11,16.2f,2,2));
                break;
            case "lock":
                Box(g,pen,box24,5,11,14,10,2);
                // Draws only the upper half of an 8×10 ellipse (start 180°, sweep 180°) as the
                // shackle above the body.
                g.DrawArc(pen,R(box24,8,4,8,10),180,180);
                break;
            case "external":
                g.DrawLines(pen,P(box24,14,4,20,4,20,10));
                g.DrawLines(pen,P(box24,20,4,11.5f,12.5f));
                g.DrawLines(pen,P(box24,17,14,17,20,4,20,4,7,10,7));
                break;
            case "chevron":
                g.DrawLines(pen,P(box24,7,10,12,15,17,10));
                break;
            case "ok":
                g.FillEllipse(ink,R(box24,2,2,20,20));
                g.DrawLines(cut,P(box24,7.5f,12.5f,10.7f,15.5f,16.5f,9));
                break;
            case "bad":
                g.FillEllipse(ink,R(box24,2,2,20,20));
                g.DrawLines(cut,P(box24,8.5f,8.5f,15.5f,15.5f));
                g.DrawLines(cut,P(box24,15.5f,8.5f,8.5f,15.5f));
                break;
            case "trash":
                g.DrawLines(pen,P(box24,4.5f,7,19.5f,7));
                g.DrawLines(pen,P(box24,9.5f,7,9.5f,4,14.5f,4,14.5f,7));
                g.DrawLines(pen,P(box24,6.5f,7,7.5f,20.5f,16.5f,20.5f,17.5f,
                    7));
                g.DrawLines(pen,P(box24,10.3f,10.5f,10.5f,17));
                g.DrawLines(pen,P(box24,13.7f,10.5f,13.5f,17));
                break;
            case "partition":
                Box(g,pen,box24,3,6,18,12,2);
                g.DrawLines(pen,P(box24,9.5f,6,9.5f,18));
                g.DrawLines(pen,P(box24,15.5f,6,15.5f,18));
                break;
            case "sparkle":
                g.DrawPolygon(pen,P(box24,11,3.5f,13,9,18.5f,11,13,13,11,18.5f,
                    9,13,3.5f,11,9,9));
                g.DrawLines(pen,P(box24,18.5f,15.5f,18.5f,20.5f));
                g.DrawLines(pen,P(box24,16,18,21,18));
                break;
            case "plus":
                g.DrawLines(pen,P(box24,12,5,12,19));
                g.DrawLines(pen,P(box24,5,12,19,12));
                break;
            case "minus":
                g.DrawLines(pen,P(box24,5,12,19,12));
                break;
            case "warn":
                g.DrawEllipse(pen,R(box24,2.5f,2.5f,19,19));
                g.DrawLines(pen,P(box24,12,7.2f,12,13));
                g.FillEllipse(ink,R(box24,10.9f,15.4f,2.2f,2.2f));
                break;
            }
        }
        // Put back so that antialiasing set here does not leak into the caller's later drawing on
        // the same Graphics.
        g.SmoothingMode=old;
    }
}
}
