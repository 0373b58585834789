namespace Contracts
{
    /// <summary>
    /// Объект, который можно объединить с другим таким же объектом
    /// </summary>
    public interface IAbleToGroup
    {
        /// <summary>
        /// Returns the merged object, or null when the two cannot be merged.
        /// </summary>
        IAbleToGroup GroupWith(IAbleToGroup another);
    }
}
