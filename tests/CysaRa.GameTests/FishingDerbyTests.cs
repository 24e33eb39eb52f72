// The fishing derby in the one start of the host in this process: an admin's end of a scheduled derby.
using System;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class FishingDerbyTests
    {
        private static Type Derby => Type("CysaRa", "CysaRa.Content.FishingDerby");

        private static object Entry(string setting) => Field(Field(Type("CysaRa", "CysaRa.Content.Fishing"), setting), "_entry");

        // Ending the derby on a scheduled derby day, in daylight, ends it for the rest of that day.
        [Fact]
        public void AnEndedScheduledDerbyRunsNoLonger()
        {
            object on = Entry("Enabled");
            object every = Entry("DerbyEvery");
            var onValue = on.GetType().GetProperty("Value");
            var everyValue = every.GetType().GetProperty("Value");
            object wasOn = onValue.GetValue(on);
            object wasEvery = everyValue.GetValue(every);
            object env = Field(Game("EnvMan"), "instance");
            object wasDebug = Field(env, "m_debugTimeOfDay");
            object wasTime = Field(env, "m_debugTime");
            try
            {
                onValue.SetValue(on, true);
                everyValue.SetValue(every, 1);
                SetField(env, "m_debugTimeOfDay", true);
                SetField(env, "m_debugTime", 0.5f);
                Assert.True((bool)Field(Derby, "Running"), "no derby at noon on a derby day");
                Invoke(Derby, "EndToday");
                Assert.False((bool)Field(Derby, "Running"), "the derby ran on after it was ended");
            }
            finally
            {
                onValue.SetValue(on, wasOn);
                everyValue.SetValue(every, wasEvery);
                SetField(env, "m_debugTimeOfDay", wasDebug);
                SetField(env, "m_debugTime", wasTime);
            }
        }
    }
}
