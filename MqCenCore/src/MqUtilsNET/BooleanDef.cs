namespace MqUtilsNET
{
    /// <summary>
    /// The values of a yes/no field kept as a number.
    /// </summary>
    public enum BooleanDef
    {
        No = 0,
        Yes = 1
    }
}
