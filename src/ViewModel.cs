namespace ValraRel
{
    /// <summary>
    /// The base class of the view models.
    /// </summary>
    public abstract class ViewModel
    {
    }
}
