/*
 * The states that PatchEngine.Check returns and MainForm.ShowState shows, and the progress
 * callback that the engine calls while it works.
 */
namespace ArabicPatcher
{
    public enum GameState { NotFound, StoreProtected, Original, Arabic, Update, Mixed, Mismatch }

    // f يتدرج من 0 إلى 1
    public delegate void StepProgress(string step, double f);
}
