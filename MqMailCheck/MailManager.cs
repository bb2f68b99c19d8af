/*
 * Declares a class with no fields and an empty constructor.
 */
namespace MqMailCheck
{
    class MailManager
    {
        public MailManager()
        { }
    }
}
