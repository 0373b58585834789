namespace Contracts
{
    /// <summary>
    /// Placement of a control's title. None hides it.
    /// </summary>
    public enum TitlePositionEnum { None, Top, Right, Bottom, Left }
}
