/*
 * Paints two kinds of icon onto a Cv canvas in fixed coordinates: a pill-shaped chip badge and a
 * shield-shaped doctrine emblem. Each painter passes its value string to Style, which picks a
 * style keyword from a list, and unmatched values get a default look. Both painters call Plate
 * first to lay the background, then draw layers in order so that later shapes cover earlier ones.
 */
namespace Buddies.UI;

using System;
using UnityEngine;

public static partial class MarketPaint
{
    /// <summary>
    /// Layers in order: plate, the style's pill body, style extras, the gem and four bars, the
    /// regal crown, then a ground shadow.
    /// </summary>
    private static void PaintChip(Cv c, string val, string col)
    {
        Cl a=Hx(col,1f), deep=Hx("#0e1e36",1f), deep2=Hx("#060e1c",1f);
        Plate(c, a.Mul(.8f), deep, deep2);
        string s = Style(val, CHIP_STYLES);
        // The radius of 15 is half the height of 30, so the pill ends are full semicircles. Its
        // centre is (50,51). The gradient f runs from 0.55 to 0.28 of the accent over the pill's
        // height.
        float x=14, y=36, w=72, h=30, rr=15; Ink f=VLin(a.Mul(.55f), a.Mul(.28f), y, y+h);
        // The inner outline is inset by 3 and its radius is cut by 3, so its corners stay
        // concentric with the outer ones.
        if (s=="ghost"){ c.RRect(x,y,w,h,rr,a.Al(.12f)); c.RRectLine(x,y,w,h,rr,1.6f,a.Al(.8f)); c.RRectLine(x+3,y+3,w-6,h-6,rr-3,.8f,a.Al(.35f)); }
        else if (s=="glowc"){ c.Glow(50,51,50,a,.9f); c.RRect(x,y,w,h,rr,f); c.RRectLine(x,y,w,h,rr,2,a.Lift(.4f)); }
        else if (s=="dual"){ c.RRect(x,y,w,h,rr,f);
            // The lambda takes the larger of a rounded-rectangle distance centred on (50,51) and a
            // slanted half-plane term. It is negative only inside the pill and where
            // px-50+0.4·(py-51) is positive, which is the area right of a tilted line through the
            // centre.
            c.Fill(x,y,x+w,y+h, VLin(a.Lift(.3f).Mix(Hx("#ff6ad5",1),.5f), a.Mix(Hx("#6a2a8a",1),.6f), y,y+h),
                (px,py)=>{ float d=Math.Abs(px-50)-(w/2-rr), e=Math.Abs(py-(y+h/2))-(h/2-rr); float o=Math.Min(Math.Max(d,e),0)+(float)Math.Sqrt(Math.Max(d,0)*Math.Max(d,0)+Math.Max(e,0)*Math.Max(e,0))-rr; return Math.Max(o, -(px-50+(py-(y+h/2))*.4f)); });
            c.RRectLine(x,y,w,h,rr,1.6f,a.Lift(.5f)); }
        else if (s=="mirror"){ c.RRect(x,y,w,h,rr,VLin(a.Lift(.7f),a.Mul(.4f),y,y+h));
            c.Poly(WHITE.Al(.55f), 34,y+1, 46,y+1, 36,y+h-1, 24,y+h-1); c.Poly(WHITE.Al(.35f), 50,y+1, 55,y+1, 45,y+h-1, 40,y+h-1);
            c.RRectLine(x,y,w,h,rr,1.6f,WHITE.Al(.8f)); }
        else { c.RRect(x,y,w,h,rr,f); c.RRectLine(x,y,w,h,rr,s=="regal"?3:1.6f, s=="regal"? Hx("#ffd23f",1): a.Lift(.35f)); }
        // Three slanted stripes start at x = 30, 46 and 62.
        if (s=="band") for(int i=0;i<3;i++){ float bx=30+i*16; c.Poly(a.Lift(.35f).Al(.6f), bx,y+1, bx+6,y+1, bx-2,y+h-1, bx-8,y+h-1); }
        // Five rules are spaced 4.5 apart, spanning y = 42 to 60 inside the pill.
        if (s=="etch") for(int i=0;i<5;i++) c.Line(30,y+6+i*4.5f, 80,y+6+i*4.5f, .6f, BLACK.Al(.4f));
        if (s=="circ"){ c.Path(1,a.Lift(.5f), 40,y+8, 52,y+8, 56,y+14, 74,y+14); c.Path(1,a.Lift(.5f), 44,y+22, 60,y+22, 64,y+18); c.Circle(74,y+14,1.8f,a.Lift(.6f)); c.Circle(64,y+18,1.6f,a.Lift(.6f)); c.Circle(40,y+8,1.6f,a.Lift(.6f)); }
        if (s=="lume"){ c.Glow(50,51,34,a.Lift(.3f),.55f); c.RRect(x+4,y+3,w-8,6,3, WHITE.Al(.25f)); }
        // gy = 51 is the pill's vertical middle. The diamond gem sits at x = 30 with a half-size
        // inner diamond.
        float gx=30, gy=y+h/2f;
        c.Poly(a.Lift(.55f), gx,gy-8, gx+7,gy, gx,gy+8, gx-7,gy);
        c.Poly(a.Mul(.6f), gx,gy-4, gx+3.5f,gy, gx,gy+4, gx-3.5f,gy);
        // Four bars sit at x = 44, 52, 60 and 68. Ghost uses a translucent accent so the bars
        // match its hollow body.
        for(int i=0;i<4;i++) c.RRect(44+i*8, gy-4, 5, 8, 1.5f, (s=="ghost"?a.Al(.6f):a.Lift(.6f)));
        // The crown spans y = 14 to 32, above the pill top at 36.
        if (s=="regal"){ c.Poly(VLin(Hx("#fff0a0",1),Hx("#d8a030",1),16,32), 36,32, 34,18, 42,25, 50,14, 58,25, 66,18, 64,32);
            c.Circle(50,14,2,Hx("#ff4a6a",1)); c.Circle(34,18,1.6f,Hx("#4ad0ff",1)); c.Circle(66,18,1.6f,Hx("#4ad0ff",1)); }
        c.Ellipse(50,80,26,3,a.Al(.25f),0);
    }

    /// <summary>
    /// Strips one leading "gx" and returns the first list entry that the rest starts with, compared
    /// ordinally. For example, "gxregal2" becomes "regal2", which matches "regal" if listed. List
    /// order decides ties. A null val throws, and no match returns "".
    /// </summary>
    private static string Style(string val, string[] styles)
    {
        string body = val.StartsWith("gx", StringComparison.Ordinal) ? val.Substring(2) : val;
        foreach (var s in styles) if (body.StartsWith(s, StringComparison.Ordinal)) return s;
        return "";
    }

    private static void PaintDoctrine(Cv c, string val)
    {
        string s = Style(val, DOC_STYLES);
        // The ripple is chosen from the value's ending and is independent of the style prefix. For
        // example, "surgesolar" gives the style "surge" (if it is listed) and the ripple "s".
        string ripple = val.EndsWith("northern", StringComparison.Ordinal)?"n":val.EndsWith("ashen", StringComparison.Ordinal)?"a":val.EndsWith("tidal", StringComparison.Ordinal)?"t":val.EndsWith("solar", StringComparison.Ordinal)?"s":"";
        Cl a = ripple=="n"?Hx("#a8e0ff",1):ripple=="a"?Hx("#ff8a5a",1):ripple=="t"?Hx("#3ae0c8",1):ripple=="s"?Hx("#ffc84a",1):Hx("#7fd0ff",1);
        // Ashen uses fixed dark greys in place of colours derived from the accent.
        Cl line = ripple=="a"? Hx("#3a3436",1):a.Mul(.42f);
        Cl fillD = ripple=="a"? Hx("#1a1618",1):a.Mul(.16f);
        Plate(c, a, Hx("#0e1c32",1), Hx("#060c18",1));
        // Only the RGB is copied, with alpha forced to 1, so the shield gradient is opaque.
        Cl top=new Cl(line.R,line.G,line.B,1f), bot=new Cl(fillD.R,fillD.G,fillD.B,1f);
        c.Poly(VLin(top,bot,10,92), 22,10, 78,10, 78,78, 50,92, 22,78);
        c.Path(1.6f, a, 22,10, 78,10, 78,78, 50,92, 22,78, 22,10);
        c.Rect(18,8,64,4, a.Lift(.3f));
        // maw repeats the shield's bottom fill, so details drawn with it read as holes in the
        // emblem.
        Cl m=a.Lift(.55f), maw=new Cl(fillD.R,fillD.G,fillD.B,1f);
        float cx=50, cy=46;
        switch(s){
            case "bulwark": c.Poly(m, 34,30, 66,30, 66,54, 50,66, 34,54); for(int i=0;i<3;i++) c.Line(35,37+i*8, 65,37+i*8,1,maw);
                            c.Line(50,30,50,37,1,maw); c.Line(42,37,42,45,1,maw); c.Line(58,37,58,45,1,maw); c.Line(50,45,50,53,1,maw); break;
            case "surge": c.Path(2.4f,m.Al(.7f), 28,60, 36,54, 44,60, 52,54, 60,60, 68,54, 74,58);
                          c.Poly(m, 54,24, 38,48, 48,48, 42,66, 62,40, 52,40); break;
            case "skirmish": c.Line(32,28,64,62,3,m); c.Line(68,28,36,62,3,m); c.Line(30,36,40,26,2.4f,m); c.Line(60,26,70,36,2.4f,m); c.Circle(64,62,3,m); c.Circle(36,62,3,m); break;
            case "phalanx": for(int i=0;i<3;i++){ float px=36+i*14; c.Line(px,26,px,62,2,m); c.Poly(m,px,20, px+4,28, px-4,28);} c.RRect(30,48,40,12,3, m.Mul(.85f)); break;
            // Max with y-cy clips the radius-16 circle at (50,46) to its upper half, a dome.
            case "raider": c.Fill(30,22,70,50,m,(x,y)=>Math.Max((float)Math.Sqrt((x-cx)*(x-cx)+(y-cy)*(y-cy))-16, y-cy));
                           c.Path(3,m,34,40,26,30,28,20); c.Path(3,m,66,40,74,30,72,20); c.Rect(36,46,28,6,m); c.Rect(46,46,8,16,m); break;
            case "aegisfx": c.Circle(cx,cy,20,m); c.Ring(cx,cy,15,2,maw); c.Circle(cx,cy,6,maw); c.Circle(cx,cy,3,m); break;
            case "tempest": c.Circle(40,36,10,m); c.Circle(54,32,12,m); c.Circle(64,38,9,m); c.Rect(36,36,32,10,m);
                            c.Poly(Hx("#ffe060",1), 52,46, 44,60, 50,60, 46,72, 60,54, 53,54); break;
            case "siege": c.Circle(38,62,6,m); c.Circle(62,62,6,m); c.Rect(32,54,36,5,m); c.Line(44,54,64,26,3,m); c.Circle(66,24,5,m); c.Line(50,54,56,40,2,m); break;
            // Min unions a head circle of radius 16 at (50,40) with a 32-wide body whose hem at
            // y≈62 wobbles with a sine.
            case "phantom": c.Fill(32,24,68,66,m,(x,y)=>{ float d=(float)Math.Sqrt((x-cx)*(x-cx)+(y-40)*(y-40))-16; float d2=Math.Max(Math.Abs(x-50)-16, Math.Max(40-y, y-62+3*(float)Math.Sin((x-34)*.6f))); return Math.Min(d,d2); });
                          c.Ellipse(44,40,3,4.5f,maw,0); c.Ellipse(56,40,3,4.5f,maw,0); break;
            case "bastion": c.Rect(36,34,28,30,m); for(int i=0;i<4;i++) c.Rect(36+i*8,26,4,8,m); c.RRect(46,50,8,14,3,maw); c.Rect(42,38,4,6,maw); c.Rect(54,38,4,6,maw); break;
            case "vanguardfx": for(int i=0;i<3;i++){ float vy=30+i*12; c.Path(4, m.Al(1-i*.25f), 32,vy+12, 50,vy, 68,vy+12);} break;
            case "ironclad": c.RRect(32,28,36,36,6,m); c.RRect(37,33,26,26,4,maw); c.Circle(37,33,2,m); c.Circle(63,33,2,m); c.Circle(37,59,2,m); c.Circle(63,59,2,m); c.Rect(46,36,8,20,m); break;
            case "overch": c.RRect(36,30,28,38,5,m); c.Rect(44,25,12,6,m); c.RRect(40,34,20,30,3,maw); c.Poly(Hx("#ffe060",1), 52,36, 42,52, 49,52, 46,62, 58,46, 51,46); break;
            // Each axe head is a radius-10 disc clipped by a vertical line, keeping x ≥ 58 on the
            // right and x ≤ 42 on the left.
            case "berserk": c.Line(34,66,62,28,2.6f,m); c.Line(66,66,38,28,2.6f,m); c.Fill(52,20,74,40,m,(x,y)=>Math.Max((float)Math.Sqrt((x-62)*(x-62)+(y-28)*(y-28))-10, -(x-58))); c.Fill(26,20,48,40,m,(x,y)=>Math.Max((float)Math.Sqrt((x-38)*(x-38)+(y-28)*(y-28))-10, x-42)); break;
            case "warden": c.Poly(m, 38,24, 62,24, 62,56, 50,70, 38,56); c.Line(50,28,50,64,2,maw); c.Line(40,42,60,42,2,maw); break;
            case "tempo": c.Ring(cx,50,16,3.4f,m); c.Rect(46,26,8,6,m); c.Line(50,50,50,40,2.4f,m); c.Line(50,50,58,54,2.4f,m); c.Line(62,32,66,28,2.4f,m); break;
            case "balanced": c.Line(50,26,50,64,2.4f,m); c.Line(30,34,70,34,2.4f,m); c.Rect(40,64,20,4,m);
                             // The bowls are lower halves (y ≥ 44) of radius-9 circles hung from
                             // the beam ends at x = 31 and 69.
                             c.Fill(22,40,40,52,m,(x,y)=>Math.Max((float)Math.Sqrt((x-31)*(x-31)+(y-44)*(y-44))-9, 44-y)); c.Fill(60,40,78,52,m,(x,y)=>Math.Max((float)Math.Sqrt((x-69)*(x-69)+(y-44)*(y-44))-9, 44-y)); c.Line(31,34,31,44,1,m); c.Line(69,34,69,44,1,m); break;
            default: c.Poly(m, 50,26, 66,46, 50,66, 34,46); break;
        }
        // The ripple mark sits at y ≈ 78, between the emblem and the shield tip.
        switch(ripple){
            // Three 10-long lines at 0°, 60° and 120° cross at (50,78), forming a six-armed star.
            case "n":{ for(int i=0;i<3;i++){ float t=(float)(i*Math.PI/3); c.Line(cx-(float)Math.Cos(t)*5,78-(float)Math.Sin(t)*5, cx+(float)Math.Cos(t)*5,78+(float)Math.Sin(t)*5,1.2f,a.Lift(.4f)); } break; }
            case "a": c.Poly(a, 50,71, 54,78, 50,84, 46,78); c.Circle(50,79,1.6f,Hx("#ffe0a0",1)); break;
            case "t": c.Path(1.4f,a.Lift(.3f), 42,78, 45,75, 48,78, 51,75, 54,78, 57,75); break;
            // Eight rays at 45° steps run from radius 4.5 to 7 around a disc of radius 3.
            case "s": c.Circle(50,78,3,a.Lift(.3f)); for(int i=0;i<8;i++){ float t=(float)(i*Math.PI/4); c.Line(50+(float)Math.Cos(t)*4.5f,78+(float)Math.Sin(t)*4.5f, 50+(float)Math.Cos(t)*7,78+(float)Math.Sin(t)*7,1,a.Lift(.3f)); } break;
            default: c.Circle(50,78,2.4f,a.Lift(.3f)); break;
        }
    }
}
