namespace Contracts
{
    /// <summary>
    /// Placement of a control's title. None hides it. InsideLeft: the control shows the title itself, as its caption.
    /// </summary>
    public enum TitlePositionEnum { None, Top, Right, Bottom, Left, InsideLeft }
}
