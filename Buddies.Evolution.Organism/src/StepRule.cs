using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>One emission-rule step: {op, arg}.</summary>
    public struct SvStep
    {
        public int Op;
        public int Arg;
        public SvStep(int op, int arg) { Op = op; Arg = arg; }
    }

    /// <summary>
    /// THE STACK-VARIABLE EMISSION RULE - the brain's opcode vocabulary.
    /// Sources LOAD the stack, the primitives fold it (unary over the top,
    /// binary over the top two - pop order left=second, right=top), and
    /// STORE takes the TOP value as emission; a program without STORE emits
    /// the top.
    /// Execution: stack empty at program start; underflow pops 0; overflow
    /// drops the push; non-finite results push 0; unknown opcodes are NOP;
    /// legalized programs have at most 32 steps. The final value is
    /// saturated to 0..255.
    /// </summary>
    public static class SvRule
    {
        // ---- the vocabulary (codes 0..25) ----
        public const int NOP = 0;
        public const int LOAD_D0 = 1;   // push operand D0
        public const int LOAD_D1 = 2;   // push operand D1
        public const int LOAD_STATE = 3; // push the rule's previous output
        public const int ADD = 4;       // b + a
        public const int SUB = 5;       // b - a
        public const int MUL = 6;       // b*a/255 (Q8 product)
        public const int MIN = 7;       // min(b, a)
        public const int MAX = 8;       // max(b, a)
        public const int NEG = 9;       // -a
        /// <summary>
        /// Example: 100 becomes about 86.3.
        /// </summary>
        public const int GAIN = 10;     // a*arg/255: GAIN 220 ≈ ×0.86
        public const int THRESH = 11;   // a if a ≥ arg else 0
        public const int CLAMP = 12;    // clamp(a, 0, 255)
        public const int AND_GATE = 13;  // min(b, a) if both > 0 else 0
        public const int STORE = 14;    // emit(top)
        public const int DIV = 15;      // b*255/a (a 0 → 0)
        public const int ABS = 16;      // |a|
        public const int SIGN = 17;     // a>0 → 255, a<0 → -255, 0 → 0
        public const int AVG = 18;      // (b+a)/2
        public const int LEAK = 19;     // a×(255−arg)/255
        public const int TEND_TO = 20;  // a + (arg − a)/4
        /// <summary>
        /// Arg 0 gives a; arg 255 gives STATE.
        /// </summary>
        public const int PERSIST = 21;  // (a × (255−arg) + STATE × arg)/255
        /// <summary>
        /// Example with arg 70: a=71 gives 127.5; large a approaches 255.
        /// </summary>
        public const int SAT = 22;      // saturating response, sign preserved:
                                        //   (|a| × 255) / (|a| + arg + 1)
        public const int INV = 23;      // 255 − a
        public const int RATCHET_UP = 24;  // max(a, STATE)
        public const int RATCHET_DOWN = 25; // min(a, STATE)
        public const int OP_COUNT = 26;  // codes 0..25

        /// <summary>
        /// Legalize enforces this cap; RunOn does not.
        /// </summary>
        public const int MAX_STEPS = 32;  // the step cap

        /// <summary>One scratch stack per calling thread; every execution
        /// starts with it empty.</summary>
        [ThreadStatic]
        private static double[] _stack;

        /// <summary>Clamp a program to the protocol bounds (op ≤ 25,
        /// arg ≤ 255, steps ≤ 32) and replace an empty program with
        /// [{NOP 0}].
        /// </summary>
        public static SvStep[] Legalize(IList<SvStep> prog)
        {
            // Steps past MAX_STEPS are dropped. Each Op and Arg is clamped rather than rejected.
            var list = new List<SvStep>();
            if (prog != null)
                for (int i = 0; i < prog.Count && list.Count < MAX_STEPS; i++)
                    list.Add(new SvStep(
                        JsNum.ClampInt(prog[i].Op, 0, 25),
                        JsNum.ClampInt(prog[i].Arg, 0, 255)));
            // An empty or null program becomes a single NOP, which emits 0.
            if (list.Count == 0)
                list.Add(new SvStep(0, 0));
            return list.ToArray();
        }

        /// <summary>The PASS rule: LOAD_D0 with gain ≈ 0.86.</summary>
        public static SvStep[] PassRule()
        {
            return new[] { new SvStep(LOAD_D0, 0), new SvStep(GAIN, 220), new SvStep(CLAMP, 0) };
        }

        /// <summary>
        /// The 9-step fold program.
        /// </summary>
        public static SvStep[] AndRule86()
        {
            // Leaves D0×150/255 and D0 × SAT(D1)/255 on the stack, then takes the larger one,
            // clamped.
            return new[]
            {
                new SvStep(LOAD_D0, 0),     // a = D0
                new SvStep(GAIN, 150),      // a × 150/255
                new SvStep(LOAD_D0, 0),     // a again
                new SvStep(GAIN, 255),      // a × 255/255
                new SvStep(LOAD_D1, 0),     // b = D1
                new SvStep(SAT, 70),        // saturate b
                new SvStep(MUL, 0),         // product
                new SvStep(MAX, 0),         // max of the two
                new SvStep(CLAMP, 0),       // emit
            };
        }

        private static double ClampAct(double v)
        {
            // NaN and infinity map to 0, and everything else saturates into 0..255.
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
            if (v < 0.0) return 0.0;
            if (v > 255.0) return 255.0;
            return v;
        }

        /// <summary>
        /// The calling thread's scratch stack, created on first use.
        /// </summary>
        public static double[] Stack() => _stack ?? (_stack = new double[ABS]);

        /// <summary>
        /// Run a legalized program over operands D0 and D1 with
        /// previous-output state S on the thread's scratch stack. Final
        /// value clamped to 0..255.
        /// </summary>
        public static double Run(SvStep[] prog, double D0, double D1, double S)
        {
            return RunOn(_stack ?? (_stack = new double[ABS]), prog, D0, D1, S);
        }

        /// <summary>
        /// Run a program on a caller-supplied stack; behaviourally identical
        /// to <see cref="Run"/> (the stack starts empty on each call).
        /// </summary>
        public static double RunOn(double[] st, SvStep[] prog, double D0, double D1, double S)
        {
            // sp starts at 0, so old stack contents are never read.
            int sp = 0;
            double outVal = 0.0;
            bool emitted = false;
            for (int i = 0; i < prog.Length; i++)
            {
                int op = prog[i].Op, arg = prog[i].Arg;
                double v;
                switch (op)
                {
                    case LOAD_D0: v = D0; break;
                    case LOAD_D1: v = D1; break;
                    case LOAD_STATE: v = S; break;
                    case ADD: { double a = Pop(st, ref sp), b = Pop(st, ref sp); v = b + a; break; }
                    case SUB: { double a = Pop(st, ref sp), b = Pop(st, ref sp); v = b - a; break; }
                    case MUL: { double a = Pop(st, ref sp), b = Pop(st, ref sp); v = b * a / 255.0; break; }
                    case MIN: { double a = Pop(st, ref sp), b = Pop(st, ref sp); v = b < a ? b : a; break; }
                    case MAX: { double a = Pop(st, ref sp), b = Pop(st, ref sp); v = b > a ? b : a; break; }
                    case NEG: { double a = Pop(st, ref sp); v = -a; break; }
                    case GAIN: { double a = Pop(st, ref sp); v = a * arg / 255.0; break; }
                    case THRESH: { double a = Pop(st, ref sp); v = a >= arg ? a : 0.0; break; }
                    case CLAMP: { double a = Pop(st, ref sp); v = ClampAct(a); break; }
                    case AND_GATE: { double a = Pop(st, ref sp), b = Pop(st, ref sp); v = (b > 0.0 && a > 0.0) ? (b < a ? b : a) : 0.0; break; }
                    // A later STORE overrides an earlier one. The value also stays on the stack.
                    case STORE: { double a = Pop(st, ref sp); outVal = a; emitted = true; v = a; break; }
                    // A zero divisor yields 0 instead of infinity.
                    case DIV: { double a = Pop(st, ref sp), b = Pop(st, ref sp); v = a == 0.0 ? 0.0 : b * 255.0 / a; break; }
                    case ABS: { double a = Pop(st, ref sp); v = a < 0.0 ? -a : a; break; }
                    case SIGN: { double a = Pop(st, ref sp); v = a > 0.0 ? 255.0 : a < 0.0 ? -255.0 : 0.0; break; }
                    case AVG: { double a = Pop(st, ref sp), b = Pop(st, ref sp); v = (b + a) / 2.0; break; }
                    case LEAK: { double a = Pop(st, ref sp); v = a * (255 - arg) / 255.0; break; }
                    case TEND_TO: { double a = Pop(st, ref sp); v = a + (arg - a) * 0.25; break; }
                    case PERSIST: { double a = Pop(st, ref sp); v = (a * (255 - arg) + S * arg) / 255.0; break; }
                    case SAT: // signed (|a| × 255) / (|a| + arg + 1)
                    { double a = Pop(st, ref sp);
                        // Arg is at least 0, so each denominator is at least 1 and the result
                        // stays below 255 in magnitude.
                        v = a >= 0.0 ? 255.0 * a / (a + arg + 1) : -255.0 * -a / (-a + arg + 1); break; }
                    case INV: { double a = Pop(st, ref sp); v = 255.0 - a; break; }
                    case RATCHET_UP: { double a = Pop(st, ref sp); v = a > S ? a : S; break; }
                    case RATCHET_DOWN: { double a = Pop(st, ref sp); v = a < S ? a : S; break; }
                    // Skips the push, so an unknown opcode leaves the stack unchanged.
                    default: continue; // NOP + unknown
                }
                Push(st, ref sp, v);
            }
            // Without any STORE, the top of the stack is emitted, or 0 when the stack is empty.
            double em = emitted ? outVal : (sp > 0 ? st[sp - 1] : 0.0);
            return ClampAct(em);
        }

        private static void Push(double[] st, ref int sp, double v)
        {
            // Non-finite results are replaced by 0 before they can spread to later steps.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0.0;
            if (sp < ABS) st[sp++] = v;
        }

        private static double Pop(double[] st, ref int sp)
        {
            // An empty stack yields 0, so binary ops on a short stack still run.
            if (sp <= 0) return 0.0; // underflow → 0
            return st[--sp];
        }
    }
}
