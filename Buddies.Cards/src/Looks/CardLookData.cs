/*
 * Holds a fixed catalog of card look pieces in three categories, frame, border and finish, and two
 * lookups over it. All lists every piece as a CardLookSpec. Of finds a piece by its full id
 * through a dictionary that it builds from All on its first call and then keeps in a static field.
 * Art is independent of both: it maps a bare style value from the third column of All, such as
 * "gild", to SVG markup wrapped in a CardLookArt, and covers eight styles. Styles starting with gx
 * come in families of five colour variants, and each variant's id is the category, a colon, the
 * style and a palette name. A palette name always carries the same three colours, wherever it
 * appears.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Cards.Looks
{
    /// <summary>Static catalog of styled look pieces.</summary>
    public static class CardLookData
    {
        /// <summary>
        /// Each row passes, in order: id, category, style, a flag, three colour strings, an
        /// animation name, a duration, a timing string in CSS timing-function form, and a last
        /// flag. Rows whose style starts with gx pass true and three hex colours; every other row
        /// passes false and three nulls. A row without animation passes "", 0f and "". For example,
        /// "frame:gxpulsejade" has style "gxpulse", colours #34d99a, #8af0c8 and #0e4a34, and
        /// "genFrPulse" for 3 with ease-in-out. Only "frame:starfld" sets the last flag. Row order
        /// decides which row Of keeps when an id repeats.
        /// </summary>
        public static readonly CardLookSpec[] All =
        {
            new CardLookSpec("frame:circuit", "frame", "circuit", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:ornate", "frame", "ornate", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:holo", "frame", "holo", false, null, null, null, "frHoloHue", 4.5f, "linear", false),
            new CardLookSpec("frame:neon", "frame", "neon", false, null, null, null, "frGlowPulse", 2.2f, "ease-in-out", false),
            new CardLookSpec("frame:rune", "frame", "rune", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:thermal", "frame", "thermal", false, null, null, null, "frThermalT", 1.6f, "linear", false),
            new CardLookSpec("frame:cryo", "frame", "cryo", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:volt", "frame", "volt", false, null, null, null, "frGlowPulse", 1.1f, "steps(2)", false),
            new CardLookSpec("frame:voidf", "frame", "voidf", false, null, null, null, "frVoid", 6f, "linear", false),
            new CardLookSpec("frame:plasma", "frame", "plasma", false, null, null, null, "frHueSpin", 3.5f, "linear", false),
            new CardLookSpec("frame:corrosive", "frame", "corrosive", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:kinetic", "frame", "kinetic", false, null, null, null, "frKineticT", 1.4f, "linear", false),
            new CardLookSpec("frame:gilded", "frame", "gilded", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:glitch", "frame", "glitch", false, null, null, null, "frGlitch", 0.5f, "steps(3)", false),
            new CardLookSpec("frame:bioform", "frame", "bioform", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:lace", "frame", "lace", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:shatter", "frame", "shatter", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:scanline", "frame", "scanline", false, null, null, null, "frScan", 4f, "linear", false),
            new CardLookSpec("frame:dune", "frame", "dune", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:coil", "frame", "coil", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:starfld", "frame", "starfld", false, null, null, null, "frTwinkle", 2.6f, "ease-in-out", true),
            new CardLookSpec("frame:brutal", "frame", "brutal", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:ink", "frame", "ink", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("frame:pulse", "frame", "pulse", false, null, null, null, "frPulse", 2.2f, "ease-in-out", false),
            new CardLookSpec("frame:ticker", "frame", "ticker", false, null, null, null, "frTicker2", 1.1f, "steps(2)", false),

            new CardLookSpec("frame:gxconduitazure", "frame", "gxconduit", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("frame:gxconduitjade", "frame", "gxconduit", true, "#34d99a", "#8af0c8", "#0e4a34", "", 0f, "", false),
            new CardLookSpec("frame:gxconduitviolet", "frame", "gxconduit", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("frame:gxconduitorchid", "frame", "gxconduit", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("frame:gxconduitsolflare", "frame", "gxconduit", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("frame:gxlatticeazure", "frame", "gxlattice", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("frame:gxlatticejade", "frame", "gxlattice", true, "#34d99a", "#8af0c8", "#0e4a34", "", 0f, "", false),
            new CardLookSpec("frame:gxlatticeviolet", "frame", "gxlattice", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("frame:gxlatticeorchid", "frame", "gxlattice", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("frame:gxlatticesolflare", "frame", "gxlattice", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("frame:gxhaloazure", "frame", "gxhalo", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("frame:gxhalojade", "frame", "gxhalo", true, "#34d99a", "#8af0c8", "#0e4a34", "", 0f, "", false),
            new CardLookSpec("frame:gxhaloviolet", "frame", "gxhalo", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("frame:gxhaloorchid", "frame", "gxhalo", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("frame:gxhalosolflare", "frame", "gxhalo", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("frame:gxrivetazure", "frame", "gxrivet", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("frame:gxrivetjade", "frame", "gxrivet", true, "#34d99a", "#8af0c8", "#0e4a34", "", 0f, "", false),
            new CardLookSpec("frame:gxrivetviolet", "frame", "gxrivet", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("frame:gxrivetorchid", "frame", "gxrivet", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("frame:gxrivetsolflare", "frame", "gxrivet", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("frame:gxprismazure", "frame", "gxprism", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("frame:gxprismjade", "frame", "gxprism", true, "#34d99a", "#8af0c8", "#0e4a34", "", 0f, "", false),
            new CardLookSpec("frame:gxprismviolet", "frame", "gxprism", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("frame:gxprismorchid", "frame", "gxprism", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("frame:gxprismsolflare", "frame", "gxprism", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("frame:gxpulseazure", "frame", "gxpulse", true, "#3fa8ff", "#7fd0ff", "#123a66", "genFrPulse", 3f, "ease-in-out", false),
            new CardLookSpec("frame:gxpulsejade", "frame", "gxpulse", true, "#34d99a", "#8af0c8", "#0e4a34", "genFrPulse", 3f, "ease-in-out", false),
            new CardLookSpec("frame:gxpulseviolet", "frame", "gxpulse", true, "#a06cff", "#cfa8ff", "#32205a", "genFrPulse", 3f, "ease-in-out", false),
            new CardLookSpec("frame:gxpulseorchid", "frame", "gxpulse", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "genFrPulse", 3f, "ease-in-out", false),
            new CardLookSpec("frame:gxpulsesolflare", "frame", "gxpulse", true, "#ffae2e", "#ffd98a", "#5a3a08", "genFrPulse", 3f, "ease-in-out", false),
            new CardLookSpec("frame:gxscoreazure", "frame", "gxscore", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("frame:gxscorejade", "frame", "gxscore", true, "#34d99a", "#8af0c8", "#0e4a34", "", 0f, "", false),
            new CardLookSpec("frame:gxscoreviolet", "frame", "gxscore", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("frame:gxscoreorchid", "frame", "gxscore", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("frame:gxscoresolflare", "frame", "gxscore", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("frame:gxvaultazure", "frame", "gxvault", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("frame:gxvaultjade", "frame", "gxvault", true, "#34d99a", "#8af0c8", "#0e4a34", "", 0f, "", false),
            new CardLookSpec("frame:gxvaultviolet", "frame", "gxvault", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("frame:gxvaultorchid", "frame", "gxvault", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("frame:gxvaultsolflare", "frame", "gxvault", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),

            new CardLookSpec("border:gild", "border", "gild", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("border:hazard", "border", "hazard", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("border:holo", "border", "holo", false, null, null, null, "cbHolo", 6f, "linear", false),
            new CardLookSpec("border:circuitb", "border", "circuitb", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("border:voidglass", "border", "voidglass", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("border:laurel", "border", "laurel", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("border:ember", "border", "ember", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("border:frost", "border", "frost", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("border:serpent", "border", "serpent", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("border:onyx", "border", "onyx", false, null, null, null, "", 0f, "", false),
            new CardLookSpec("border:gxauralinecrimson", "border", "gxauraline", true, "#ff4f5e", "#ff9aa4", "#5a1220", "", 0f, "", false),
            new CardLookSpec("border:gxauralineaurum", "border", "gxauraline", true, "#ffce4a", "#ffe6a0", "#5a4210", "", 0f, "", false),
            new CardLookSpec("border:gxauralinecyan", "border", "gxauraline", true, "#39d8e0", "#a0f0f4", "#0e4a4e", "", 0f, "", false),
            new CardLookSpec("border:gxauralinecobalt", "border", "gxauraline", true, "#4f6cff", "#a0b0ff", "#18246a", "", 0f, "", false),
            new CardLookSpec("border:gxauralineaurora", "border", "gxauraline", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("border:gxemberedgecrimson", "border", "gxemberedge", true, "#ff4f5e", "#ff9aa4", "#5a1220", "", 0f, "", false),
            new CardLookSpec("border:gxemberedgeaurum", "border", "gxemberedge", true, "#ffce4a", "#ffe6a0", "#5a4210", "", 0f, "", false),
            new CardLookSpec("border:gxemberedgecyan", "border", "gxemberedge", true, "#39d8e0", "#a0f0f4", "#0e4a4e", "", 0f, "", false),
            new CardLookSpec("border:gxemberedgecobalt", "border", "gxemberedge", true, "#4f6cff", "#a0b0ff", "#18246a", "", 0f, "", false),
            new CardLookSpec("border:gxemberedgeaurora", "border", "gxemberedge", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("border:gxdualrailcrimson", "border", "gxdualrail", true, "#ff4f5e", "#ff9aa4", "#5a1220", "", 0f, "", false),
            new CardLookSpec("border:gxdualrailaurum", "border", "gxdualrail", true, "#ffce4a", "#ffe6a0", "#5a4210", "", 0f, "", false),
            new CardLookSpec("border:gxdualrailcyan", "border", "gxdualrail", true, "#39d8e0", "#a0f0f4", "#0e4a4e", "", 0f, "", false),
            new CardLookSpec("border:gxdualrailcobalt", "border", "gxdualrail", true, "#4f6cff", "#a0b0ff", "#18246a", "", 0f, "", false),
            new CardLookSpec("border:gxdualrailaurora", "border", "gxdualrail", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("border:gxghostrimcrimson", "border", "gxghostrim", true, "#ff4f5e", "#ff9aa4", "#5a1220", "", 0f, "", false),
            new CardLookSpec("border:gxghostrimaurum", "border", "gxghostrim", true, "#ffce4a", "#ffe6a0", "#5a4210", "", 0f, "", false),
            new CardLookSpec("border:gxghostrimcyan", "border", "gxghostrim", true, "#39d8e0", "#a0f0f4", "#0e4a4e", "", 0f, "", false),
            new CardLookSpec("border:gxghostrimcobalt", "border", "gxghostrim", true, "#4f6cff", "#a0b0ff", "#18246a", "", 0f, "", false),
            new CardLookSpec("border:gxghostrimaurora", "border", "gxghostrim", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("border:gxhardlinecrimson", "border", "gxhardline", true, "#ff4f5e", "#ff9aa4", "#5a1220", "", 0f, "", false),
            new CardLookSpec("border:gxhardlineaurum", "border", "gxhardline", true, "#ffce4a", "#ffe6a0", "#5a4210", "", 0f, "", false),
            new CardLookSpec("border:gxhardlinecyan", "border", "gxhardline", true, "#39d8e0", "#a0f0f4", "#0e4a4e", "", 0f, "", false),
            new CardLookSpec("border:gxhardlinecobalt", "border", "gxhardline", true, "#4f6cff", "#a0b0ff", "#18246a", "", 0f, "", false),
            new CardLookSpec("border:gxhardlineaurora", "border", "gxhardline", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("border:gxsoftglowcrimson", "border", "gxsoftglow", true, "#ff4f5e", "#ff9aa4", "#5a1220", "", 0f, "", false),
            new CardLookSpec("border:gxsoftglowaurum", "border", "gxsoftglow", true, "#ffce4a", "#ffe6a0", "#5a4210", "", 0f, "", false),
            new CardLookSpec("border:gxsoftglowcyan", "border", "gxsoftglow", true, "#39d8e0", "#a0f0f4", "#0e4a4e", "", 0f, "", false),
            new CardLookSpec("border:gxsoftglowcobalt", "border", "gxsoftglow", true, "#4f6cff", "#a0b0ff", "#18246a", "", 0f, "", false),
            new CardLookSpec("border:gxsoftglowaurora", "border", "gxsoftglow", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("border:gxetchedcrimson", "border", "gxetched", true, "#ff4f5e", "#ff9aa4", "#5a1220", "", 0f, "", false),
            new CardLookSpec("border:gxetchedaurum", "border", "gxetched", true, "#ffce4a", "#ffe6a0", "#5a4210", "", 0f, "", false),
            new CardLookSpec("border:gxetchedcyan", "border", "gxetched", true, "#39d8e0", "#a0f0f4", "#0e4a4e", "", 0f, "", false),
            new CardLookSpec("border:gxetchedcobalt", "border", "gxetched", true, "#4f6cff", "#a0b0ff", "#18246a", "", 0f, "", false),
            new CardLookSpec("border:gxetchedaurora", "border", "gxetched", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("border:gxstormcrimson", "border", "gxstorm", true, "#ff4f5e", "#ff9aa4", "#5a1220", "", 0f, "", false),
            new CardLookSpec("border:gxstormaurum", "border", "gxstorm", true, "#ffce4a", "#ffe6a0", "#5a4210", "", 0f, "", false),
            new CardLookSpec("border:gxstormcyan", "border", "gxstorm", true, "#39d8e0", "#a0f0f4", "#0e4a4e", "", 0f, "", false),
            new CardLookSpec("border:gxstormcobalt", "border", "gxstorm", true, "#4f6cff", "#a0b0ff", "#18246a", "", 0f, "", false),
            new CardLookSpec("border:gxstormaurora", "border", "gxstorm", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("border:gxregalcrimson", "border", "gxregal", true, "#ff4f5e", "#ff9aa4", "#5a1220", "", 0f, "", false),
            new CardLookSpec("border:gxregalaurum", "border", "gxregal", true, "#ffce4a", "#ffe6a0", "#5a4210", "", 0f, "", false),
            new CardLookSpec("border:gxregalcyan", "border", "gxregal", true, "#39d8e0", "#a0f0f4", "#0e4a4e", "", 0f, "", false),
            new CardLookSpec("border:gxregalcobalt", "border", "gxregal", true, "#4f6cff", "#a0b0ff", "#18246a", "", 0f, "", false),
            new CardLookSpec("border:gxregalaurora", "border", "gxregal", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),

            new CardLookSpec("finish:foil", "finish", "foil", false, null, null, null, "finSlide", 4.2f, "linear", false),
            new CardLookSpec("finish:holo", "finish", "holo", false, null, null, null, "finSlide", 4.6f, "linear", false),
            new CardLookSpec("finish:chrome", "finish", "chrome", false, null, null, null, "finSlide", 3.4f, "linear", false),
            new CardLookSpec("finish:ember", "finish", "ember", false, null, null, null, "finPulse", 2.2f, "ease-in-out", false),
            new CardLookSpec("finish:frost", "finish", "frost", false, null, null, null, "finSlide", 5.5f, "linear", false),
            new CardLookSpec("finish:voidf", "finish", "voidf", false, null, null, null, "finPulse", 3.4f, "ease-in-out", false),
            new CardLookSpec("finish:aurum", "finish", "aurum", false, null, null, null, "finSlide", 3.8f, "linear", false),
            new CardLookSpec("finish:prism", "finish", "prism", false, null, null, null, "finSlide", 3f, "linear", false),
            new CardLookSpec("finish:eclipse", "finish", "eclipse", false, null, null, null, "finPulse", 3.2f, "ease-in-out", false),
            new CardLookSpec("finish:gxsheenazure", "finish", "gxsheen", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("finish:gxsheenviolet", "finish", "gxsheen", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("finish:gxsheenorchid", "finish", "gxsheen", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("finish:gxsheenaurora", "finish", "gxsheen", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("finish:gxsheensolflare", "finish", "gxsheen", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("finish:gxglazeazure", "finish", "gxglaze", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("finish:gxglazeviolet", "finish", "gxglaze", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("finish:gxglazeorchid", "finish", "gxglaze", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("finish:gxglazeaurora", "finish", "gxglaze", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("finish:gxglazesolflare", "finish", "gxglaze", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("finish:gxscanfoilazure", "finish", "gxscanfoil", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("finish:gxscanfoilviolet", "finish", "gxscanfoil", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("finish:gxscanfoilorchid", "finish", "gxscanfoil", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("finish:gxscanfoilaurora", "finish", "gxscanfoil", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("finish:gxscanfoilsolflare", "finish", "gxscanfoil", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("finish:gxpetroazure", "finish", "gxpetro", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("finish:gxpetroviolet", "finish", "gxpetro", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("finish:gxpetroorchid", "finish", "gxpetro", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("finish:gxpetroaurora", "finish", "gxpetro", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("finish:gxpetrosolflare", "finish", "gxpetro", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("finish:gxstarfallazure", "finish", "gxstarfall", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("finish:gxstarfallviolet", "finish", "gxstarfall", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("finish:gxstarfallorchid", "finish", "gxstarfall", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("finish:gxstarfallaurora", "finish", "gxstarfall", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("finish:gxstarfallsolflare", "finish", "gxstarfall", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("finish:gxemberglzazure", "finish", "gxemberglz", true, "#3fa8ff", "#7fd0ff", "#123a66", "finPulse", 2.6f, "ease-in-out", false),
            new CardLookSpec("finish:gxemberglzviolet", "finish", "gxemberglz", true, "#a06cff", "#cfa8ff", "#32205a", "finPulse", 2.6f, "ease-in-out", false),
            new CardLookSpec("finish:gxemberglzorchid", "finish", "gxemberglz", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "finPulse", 2.6f, "ease-in-out", false),
            new CardLookSpec("finish:gxemberglzaurora", "finish", "gxemberglz", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "finPulse", 2.6f, "ease-in-out", false),
            new CardLookSpec("finish:gxemberglzsolflare", "finish", "gxemberglz", true, "#ffae2e", "#ffd98a", "#5a3a08", "finPulse", 2.6f, "ease-in-out", false),
            new CardLookSpec("finish:gxcrossfoilazure", "finish", "gxcrossfoil", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("finish:gxcrossfoilviolet", "finish", "gxcrossfoil", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("finish:gxcrossfoilorchid", "finish", "gxcrossfoil", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("finish:gxcrossfoilaurora", "finish", "gxcrossfoil", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("finish:gxcrossfoilsolflare", "finish", "gxcrossfoil", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
            new CardLookSpec("finish:gxhalationazure", "finish", "gxhalation", true, "#3fa8ff", "#7fd0ff", "#123a66", "finPulse", 3.4f, "ease-in-out", false),
            new CardLookSpec("finish:gxhalationviolet", "finish", "gxhalation", true, "#a06cff", "#cfa8ff", "#32205a", "finPulse", 3.4f, "ease-in-out", false),
            new CardLookSpec("finish:gxhalationorchid", "finish", "gxhalation", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "finPulse", 3.4f, "ease-in-out", false),
            new CardLookSpec("finish:gxhalationaurora", "finish", "gxhalation", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "finPulse", 3.4f, "ease-in-out", false),
            new CardLookSpec("finish:gxhalationsolflare", "finish", "gxhalation", true, "#ffae2e", "#ffd98a", "#5a3a08", "finPulse", 3.4f, "ease-in-out", false),
            new CardLookSpec("finish:gxveilazure", "finish", "gxveil", true, "#3fa8ff", "#7fd0ff", "#123a66", "", 0f, "", false),
            new CardLookSpec("finish:gxveilviolet", "finish", "gxveil", true, "#a06cff", "#cfa8ff", "#32205a", "", 0f, "", false),
            new CardLookSpec("finish:gxveilorchid", "finish", "gxveil", true, "#ff6ad5", "#ffa8e8", "#5a1c48", "", 0f, "", false),
            new CardLookSpec("finish:gxveilaurora", "finish", "gxveil", true, "#7cf0c0", "#c0ffe6", "#1c5a44", "", 0f, "", false),
            new CardLookSpec("finish:gxveilsolflare", "finish", "gxveil", true, "#ffae2e", "#ffd98a", "#5a3a08", "", 0f, "", false),
        };

        /// <summary>
        /// Returns a new CardLookArt for one of eight style names, or null for any other. The null
        /// case includes every gx style and styles such as "neon" or "holo" that exist only as
        /// catalog rows. The lookup ignores category, so "frost" gets the same art for
        /// "border:frost" and for "finish:frost". Nothing is cached, unlike Of: each call builds a
        /// fresh object around the same string constant. The first number is 30 for every style.
        /// The second is 19 for bioform and rune, 21 for ornate, 11 for gild and laurel, and 10 for
        /// circuitb, frost and serpent.
        /// </summary>
        public static CardLookArt Art(string style)
        {
            // Matching is exact and case-sensitive, so "Gild" finds nothing. A null style matches
            // no case either, because there is no case null, and it reaches the null return below
            // without throwing.
            switch (style)
            {
                // Bioform and rune are the two styles drawn on a 120-unit viewBox, and the only
                // two that pass true as the last argument; the others use 100 units and pass
                // false. Every markup string here sets preserveAspectRatio='none', so the drawing
                // stretches to fill whatever box it is shown in instead of keeping its square
                // proportions. These four corner shapes are filled at .35 opacity. The wavy edge
                // strokes sit in the same group and take its green stroke without a fill.
                case "bioform": return new CardLookArt("<svg preserveAspectRatio='none' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 120 120'><g fill='none' stroke='#34d99a' stroke-width='2.6' stroke-linecap='round'><path d='M6 26 Q6 8 24 8 Q16 16 22 22 Q10 20 6 26Z' fill='#34d99a' opacity='.35'/><path d='M114 26 Q114 8 96 8 Q104 16 98 22 Q110 20 114 26Z' fill='#34d99a' opacity='.35'/><path d='M6 94 Q6 112 24 112 Q16 104 22 98 Q10 100 6 94Z' fill='#34d99a' opacity='.35'/><path d='M114 94 Q114 112 96 112 Q104 104 98 98 Q110 100 114 94Z' fill='#34d99a' opacity='.35'/><path d='M40 7 Q50 16 60 7 Q70 16 80 7 M40 113 Q50 104 60 113 Q70 104 80 113 M7 40 Q16 50 7 60 Q16 70 7 80 M113 40 Q104 50 113 60 Q104 70 113 80'/></g></svg>", 30f, 19f, true);
                // Line paths run along all four edges. Small filled circles sit on line ends such
                // as (14,8) and (4,30), so moving a path end means moving its circle as well. The
                // colours are written into the markup, so the gx colour columns of All never reach
                // this art.
                case "circuitb": return new CardLookArt("<svg preserveAspectRatio='none' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'><g fill='none' stroke='#39d8e0' stroke-width='1.8'><path d='M4 30 V8 H26 M4 20 H14 V8 M30 4 H70 M20 96 H80 M96 30 V8 H74 M96 70 V92 H74 M4 70 V92 H26 M4 40 V60 M96 40 V60'/><path d='M40 4 V9 H60 V4 M40 96 V91 H60 V96' stroke-width='1.4'/></g><g fill='#7cf0e0'><circle cx='14' cy='8' r='2'/><circle cx='4' cy='30' r='2'/><circle cx='96' cy='30' r='2'/><circle cx='26' cy='96' r='2'/><circle cx='74' cy='96' r='2'/><circle cx='50' cy='9' r='2'/><circle cx='50' cy='91' r='2'/></g></svg>", 30f, 10f, false);
                // Unfilled zigzag strokes run in the four corners and along the top and bottom
                // edges, with none on the side edges. This is the art for both the border and the
                // finish rows whose style is "frost".
                case "frost": return new CardLookArt("<svg preserveAspectRatio='none' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'><g stroke='#9fdcff' stroke-width='1.6' fill='none'><path d='M4 30 L10 22 L6 14 L14 10 M96 30 L90 22 L94 14 L86 10 M4 70 L10 78 L6 86 L14 90 M96 70 L90 78 L94 86 L86 90 M28 4 L36 8 L44 3 L52 8 L60 3 L68 8 L76 4 M28 96 L36 92 L44 97 L52 92 L60 97 L68 92 L76 96'/></g></svg>", 30f, 10f, false);
                // Corner brackets and curls, bars at the middle of each edge, and filled diamonds
                // at the top and bottom centre are drawn inside the gold stroke group. The four
                // corner dots sit outside that group and carry their own lighter fill. Their
                // centres, 7 units in from each side, place them inside the 100-unit corners.
                case "gild": return new CardLookArt("<svg preserveAspectRatio='none' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'><g fill='none' stroke='#ffce4a' stroke-width='2.6' stroke-linecap='round'><path d='M4 26 V10 Q4 4 10 4 H26'/><path d='M96 26 V10 Q96 4 90 4 H74'/><path d='M4 74 V90 Q4 96 10 96 H26'/><path d='M96 74 V90 Q96 96 90 96 H74'/><path d='M12 12 Q22 12 24 22 M12 12 Q12 22 22 24' stroke-width='1.7'/><path d='M88 12 Q78 12 76 22 M88 12 Q88 22 78 24' stroke-width='1.7'/><path d='M12 88 Q22 88 24 78 M12 88 Q12 78 22 76' stroke-width='1.7'/><path d='M88 88 Q78 88 76 78 M88 88 Q88 78 78 76' stroke-width='1.7'/><path d='M32 5 H68 M32 95 H68 M5 32 V68 M95 32 V68' stroke-width='2'/><path d='M44 5 L50 2 L56 5 L50 8 Z M44 95 L50 92 L56 95 L50 98 Z' fill='#ffce4a' stroke-width='1'/></g><circle cx='7' cy='7' r='2.6' fill='#ffe9a8'/><circle cx='93' cy='7' r='2.6' fill='#ffe9a8'/><circle cx='7' cy='93' r='2.6' fill='#ffe9a8'/><circle cx='93' cy='93' r='2.6' fill='#ffe9a8'/></svg>", 30f, 11f, false);
                // Green leaf strokes fill the four corners. The dashed edge marks override the
                // group's green by setting stroke on their own path, which is why they draw in
                // gold. The two gold dots at (50,5) and (50,95) sit on the gaps left between the
                // middle dashes.
                case "laurel": return new CardLookArt("<svg preserveAspectRatio='none' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'><g fill='none' stroke='#34d99a' stroke-width='2'><path d='M6 34 Q4 12 22 6 M10 30 Q9 24 14 20 M14 26 Q13 20 18 16 M9 18 Q14 17 17 12 M13 13 Q18 12 21 8'/><path d='M94 34 Q96 12 78 6 M90 30 Q91 24 86 20 M86 26 Q87 20 82 16 M91 18 Q86 17 83 12 M87 13 Q82 12 79 8'/><path d='M6 66 Q4 88 22 94 M10 70 Q9 76 14 80 M14 74 Q13 80 18 84 M9 82 Q14 83 17 88 M13 87 Q18 88 21 92'/><path d='M94 66 Q96 88 78 94 M90 70 Q91 76 86 80 M86 74 Q87 80 82 84 M91 82 Q86 83 83 88 M87 87 Q82 88 79 92'/><path d='M30 5 H37 M41 5 H48 M52 5 H59 M63 5 H70 M30 95 H37 M41 95 H48 M52 95 H59 M63 95 H70 M5 40 V47 M5 51 V58 M95 40 V47 M95 51 V58' stroke='#ffce4a' stroke-width='1.6' /></g><circle cx='50' cy='5' r='2.4' fill='#ffce4a'/><circle cx='50' cy='95' r='2.4' fill='#ffce4a'/></svg>", 30f, 11f, false);
                // This is a frame style; the other frame styles with art are rune and bioform. The
                // spaces between tags in this string are whitespace text between SVG elements and
                // draw nothing. The corner dots set stroke='none' so the group's 3-unit stroke
                // does not widen them.
                case "ornate": return new CardLookArt("<svg preserveAspectRatio='none' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'> <g fill='none' stroke='#ffce4a' stroke-width='3' stroke-linecap='round'> <path d='M5 30 V12 Q5 5 12 5 H30'/> <path d='M14 14 Q24 14 26 24 M14 14 Q14 24 24 26'/> <circle cx='9' cy='9' r='2.2' fill='#ffce4a' stroke='none'/> <path d='M95 30 V12 Q95 5 88 5 H70'/> <path d='M86 14 Q76 14 74 24 M86 14 Q86 24 76 26'/> <circle cx='91' cy='9' r='2.2' fill='#ffce4a' stroke='none'/> <path d='M5 70 V88 Q5 95 12 95 H30'/> <path d='M14 86 Q24 86 26 76 M14 86 Q14 76 24 74'/> <circle cx='9' cy='91' r='2.2' fill='#ffce4a' stroke='none'/> <path d='M95 70 V88 Q95 95 88 95 H70'/> <path d='M86 86 Q76 86 74 76 M86 86 Q86 76 76 74'/> <circle cx='91' cy='91' r='2.2' fill='#ffce4a' stroke='none'/> <path d='M42 5 H58 M42 95 H58 M5 42 V58 M95 42 V58' stroke-width='1.6'/> </g></svg>", 30f, 21f, false);
                // A rounded rectangle at .45 opacity outlines the whole area. Crossed glyphs sit
                // at the four corners and at the middle of each edge. The coordinates assume the
                // 120-unit viewBox; copying them into a 100-unit drawing would push the right and
                // bottom glyphs outside it.
                case "rune": return new CardLookArt("<svg preserveAspectRatio='none' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 120 120'> <g fill='none' stroke='#bff0d8' stroke-width='2.6' stroke-linecap='round' stroke-linejoin='round'> <rect x='5' y='5' width='110' height='110' rx='5' opacity='.45'/> <path d='M12 16 L20 24 M20 16 L12 24 M16 11 V29'/> <path d='M100 16 L108 24 M108 16 L100 24 M104 11 V29'/> <path d='M12 96 L20 104 M20 96 L12 104 M16 91 V109'/> <path d='M100 96 L108 104 M108 96 L100 104 M104 91 V109'/> <path d='M56 6 V22 M52 10 L60 18 M52 18 L60 10'/> <path d='M56 98 V114 M52 102 L60 110 M52 110 L60 102'/> <path d='M6 56 H22 M10 52 L18 60 M10 60 L18 52'/> <path d='M98 56 H114 M102 52 L110 60 M102 60 L110 52'/> </g></svg>", 30f, 19f, true);
                // The wavy top and bottom lines step 6 units per curve across the width. The side
                // lines alternate between x=4 and x=8 on the left, and between 92 and 96 on the
                // right. The whole drawing is a single unfilled path.
                case "serpent": return new CardLookArt("<svg preserveAspectRatio='none' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'><g fill='none' stroke='#46e08a' stroke-width='1.8'><path d='M4 12 Q10 8 16 12 Q22 8 28 12 Q34 8 40 12 Q46 8 52 12 Q58 8 64 12 Q70 8 76 12 Q82 8 88 12 Q94 8 98 12 M4 88 Q10 92 16 88 Q22 92 28 88 Q34 92 40 88 Q46 92 52 88 Q58 92 64 88 Q70 92 76 88 Q82 92 88 88 Q94 92 98 88 M8 16 Q4 22 8 28 Q4 34 8 40 Q4 46 8 52 Q4 58 8 64 Q4 70 8 76 Q4 82 8 88 M92 16 Q96 22 92 28 Q96 34 92 40 Q96 46 92 52 Q96 58 92 64 Q96 70 92 76 Q96 82 92 88'/></g></svg>", 30f, 10f, false);
            }
            // Reached for null and for every style without a case above, so callers must expect no
            // art for most styles in All.
            return null;
        }

        /// <summary>
        /// The id-to-spec map that Of fills from All on its first use; it stays null until then. It
        /// is a snapshot of that moment. The readonly modifier fixes only the array reference, not
        /// its slots, and a row replaced in All afterwards is not seen by Of.
        /// </summary>
        private static Dictionary<string, CardLookSpec> _by;

        /// <summary>
        /// Returns the spec whose id matches exactly under ordinal, case-sensitive comparison, or
        /// null for a null or unknown id. Example: Of("border:gxregalcyan") returns the row with
        /// style "gxregal" and colour #39d8e0. Of("gxregalcyan") returns null because the category
        /// prefix is missing, and Of("Border:gxregalcyan") returns null because case differs.
        /// </summary>
        public static CardLookSpec Of(string id)
        {
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. It also returns before any map is built.
            if (id == null) return null;
            // Reading the field once into a local means the rest of this call works with a single
            // map even if _by is assigned in the meantime.
            var by = _by;
            // Only the first call builds the map. Calls that race here may each build their own
            // copy. The copies hold the same entries, and whichever assignment lands last is kept.
            if (by == null)
            {
                by = new Dictionary<string, CardLookSpec>(StringComparer.Ordinal);
                // All is walked in declaration order, and that order decides which row is kept for
                // a repeated id.
                foreach (var spec in All)
                {
                    // The ContainsKey check keeps the first row for an id. A bare indexer
                    // assignment would keep the last one instead, and Add would throw on a repeat.
                    // Ids carry the category prefix, so "frame:holo", "border:holo" and
                    // "finish:holo" are three distinct keys.
                    if (!by.ContainsKey(spec.Id)) by[spec.Id] = spec;
                }
                // The map is stored only after the loop finishes, so this call never publishes a
                // half-filled map.
                _by = by;
            }
            // Because TryGetValue sets this variable to its default on a miss, it is null whenever
            // the id is absent.
            CardLookSpec found;
            // A miss returns null instead of throwing. Ids built with a palette that a family
            // lacks miss in this way: "frame:gxconduitcrimson" is not in All, because crimson
            // appears only among the border variants.
            return by.TryGetValue(id, out found) ? found : null;
        }
    }
}
