namespace Buddies.PeldeMex
{
    /// <summary>Which founders a vale is founded with (EvoVale.NewFounder): E0 plain sims, Body
    /// diploid founders with a body, Mind with a body and a mind, Form with a body, a mind and a
    /// form. The Lab's form demos found with the form founders under their own names.</summary>
    public enum EvoFounders
    {
        E0, Body, Mind, Form,
        Roster = Form,   // the form demo's row (015 LabEvolution.4)
        Birds = Form,    // the FORM tab's vale (015 LabEvolution.RubricD)
    }
}
