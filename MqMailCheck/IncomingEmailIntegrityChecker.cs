/*
 * Holds a Start method whose empty body performs no work.
 */
using Chilkat;
using MqUtilsNET;
using MqRulesNET;
using MqCenCore;


namespace MqMailCheck
{
    internal class IncomingEmailIntegrityChecker
    {
        public void Start()
        {
        }
    }
}
