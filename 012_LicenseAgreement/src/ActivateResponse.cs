namespace IxviTix
{
    /// <summary>
    /// Answer of the licence manager's activate request (ActivateCbs reads it as JSON; none of
    /// its fields is used).
    /// </summary>
    public class ActivateResponse
    {
    }
}
