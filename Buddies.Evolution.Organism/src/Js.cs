using System;
namespace Buddies.Evolution.Organism {

// JS-numeric-emulation helpers with no C# direct equivalent — only where the
// C# built-in would behave differently (Math.*, Math.Pow and the other built-ins
// DO map directly).
public static class Js
{
  // parseInt-style leading-integer parse used by the gene text codec: skips
  // leading whitespace, accepts an optional sign, then digits; NaN when there are
  // no digits at all.
  public static double ParseIntLeading(string s)
  {
    int n=0;
    while(n<s.Length&&char.IsWhiteSpace(s[n]))n++;
    bool neg=false;
    if(n<s.Length&&(s[n]=='+'||s[n]=='-')){neg=s[n]=='-';n++;}
    double v=0;bool any=false;
    // Digits accumulate in a double, so long runs lose precision rather than overflow; for example
    // " -42x" yields -42.
    while(n<s.Length&&s[n]>='0'&&s[n]<='9'){v=v*10+(s[n]-'0');any=true;n++;}
    // A sign with no digits, or an empty string, yields NaN, matching parseInt.
    if(!any)return double.NaN;
    return neg?-v:v;
  }

  // parseInt at a character offset (the same parser, starting at start).
  public static double ParseIntLeadingAt(string s,int start)
  {
    int n=start;
    while(n<s.Length&&char.IsWhiteSpace(s[n]))n++;
    bool neg=false;
    if(n<s.Length&&(s[n]=='+'||s[n]=='-')){neg=s[n]=='-';n++;}
    double v=0;bool any=false;
    while(n<s.Length&&s[n]>='0'&&s[n]<='9'){v=v*10+(s[n]-'0');any=true;n++;}
    if(!any)return double.NaN;
    return neg?-v:v;
  }

  // Math.max(0,Math.min(255,v)) with a NaN guard — JS max/min return NaN when an
  // operand is NaN; the clamp here treats a NaN or infinite value as 0.
  public static double Clamp255(double v)
  {
    // Without this guard a NaN would fall through both comparisons and be returned unchanged.
    if(double.IsNaN(v)||double.IsInfinity(v))return 0;
    if(v<0)return 0;
    if(v>255)return 255;
    return v;
  }

  // Math.max(0,Math.min(1,v)); a NaN value passes through unchanged.
  public static double Clamp01(double v)
  {
    // NaN fails both comparisons, so it is returned as NaN, unlike Clamp255.
    if(v<0)return 0;
    if(v>1)return 1;
    return v;
  }

  // Number.isFinite — IEEE 754 finiteness (no NaN, no infinity).
  public static bool IsFinite(double v){return !double.IsNaN(v)&&!double.IsInfinity(v);}
}
}
