using UnityEngine;

namespace Buddies.Cards.Life
{
    /// <summary>What a Life section writes its rows to.</summary>
    public interface ILifeRows
    {
        /// <summary>
        /// Adds a row and colour to the section.
        /// </summary>
        void Headline(string text, Color c);
        void Line(string text, Color c);
        void Instrument();
    }
}
