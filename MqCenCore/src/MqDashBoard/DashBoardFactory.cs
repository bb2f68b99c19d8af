/*
 * Maps a DashBoardProvider value to the preferences or data provider implementation for that
 * source. The SQL preferences and the XML data provider throw NotImplementedException, so callers
 * must pair a provider value with the member that supports it.
 */
using System;
using MqCenCore;

namespace MqDashBoard
{
	public class DashBoardFactory
	{
        public static IDashBoardPreferences CreateDashBoardPreferences(DashBoardProvider dashBoardProvider, MqCensusSessionCore session)
        {
            switch (dashBoardProvider)
            {
                case DashBoardProvider.Census:
                    return new DashBoardPreferencesCensus(session);
                case DashBoardProvider.SQL:
                    throw new NotImplementedException();
                case DashBoardProvider.XML:
                    return new DashBoardPreferencesXML();
                // Values not listed fall back to the XML preferences here, but to the Census data
                // provider in the method below.
                default:
                    return new DashBoardPreferencesXML();
            }
        }

        public static IDashBoardDataProvider CreateDashBoardDataProvider(DashBoardProvider dashBoardProvider, MqCensusSessionCore session)
        {
            switch (dashBoardProvider)
            {
                case DashBoardProvider.Census:
                    return new DashBoardDataProviderCensus(session);
                case DashBoardProvider.SQL:
                    return new DashBoardDataProviderSQL();
                case DashBoardProvider.XML:
                    throw new NotImplementedException();
                default:
                    return new DashBoardDataProviderCensus(session);
            }
        }
	}
}
