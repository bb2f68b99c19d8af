/*
 * Yes is an alias of yes, so both equal 1.
 */
namespace MqUtilsNET
{
    public static class YesNo
    {
        public enum Values
        {
            no = 0,
            yes = 1,
            Yes = yes
        }
    }
}
