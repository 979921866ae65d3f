/*
 * Feeds subscription strings through one shared InArenaClientManager's ValidateParameters and
 * checks the fields it sets on the client. Validate makes a new client unless it is handed one.
 * Passing the same client twice tests how a later request changes an earlier subscription.
 */
using System.Net.Sockets;
using DataObjects;
using InArena_ClientManager;
using log4net;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The subscription syntax "kinds[#systems]" as the client manager validates it.</summary>
    public class ClientManagerTests
    {
        /// <summary>
        /// Tests only call ValidateParameters on this shared manager, and the assembly runs tests
        /// one at a time.
        /// </summary>
        static readonly InArenaClientManager Manager = new InArenaClientManager(null, LogManager.GetLogger(typeof(ClientManagerTests)));

        /// <summary>
        /// pbp defaults to 0, which the tests expect to leave PlayByPlayOnConnect false; LastPBP
        /// turns it on.
        /// </summary>
        static InArenaClient Validate(string types, InArenaClient client = null, PlayByPlayOnConnect pbp = 0)
        {
            // An unconnected TcpClient backs a new client.
            client ??= new InArenaClient(new TcpClient());
            Manager.ValidateParameters(client, new Parameters { types = types, playByPlayOnConnect = pbp });
            return client;
        }

        [Fact]
        public void KnownKindsAndSystem_SubscribeAsAStatisticClient()
        {
            var c = Validate("st,se,ac#LIVESTATS");
            Assert.Equal(new[] { "st", "se", "ac" }, c.SubscribedMessageTypes);
            Assert.True(c.ParameterReceived);
            Assert.True(c.IsStatisticClient);
            Assert.False(c.IsPlugin);
            Assert.False(c.PlayByPlayOnConnect);
        }

        [Fact]
        public void NoKinds_SubscribeToTheDefaultKinds()
        {
            var c = Validate("#DATAVOLLEY");
            Assert.Equal(new[] { "se", "ac", "mi", "te", "box", "pbp" }, c.SubscribedMessageTypes);
            Assert.True(c.ParameterReceived);
        }

        [Fact]
        public void AnUnknownKind_KeepsThePreviousSubscriptionAndIsNotAValidRequest()
        {
            var c = Validate("st#LIVESTATS");
            // The second request names zz, so it must leave the st subscription in place and clear
            // ParameterReceived.
            Validate("st,zz#LIVESTATS", c);
            Assert.Equal(new[] { "st" }, c.SubscribedMessageTypes);
            Assert.False(c.ParameterReceived);
        }

        [Fact]
        public void TwoHashes_InvalidateBothParts()
        {
            // Two '#' reject the whole string: no kinds are kept and no system is taken.
            var c = Validate("st#LIVESTATS#X");
            Assert.Empty(c.SubscribedMessageTypes);
            Assert.False(c.ParameterReceived);
            Assert.False(c.IsStatisticClient);
        }

        [Fact]
        public void SystemPart_PluginMarksThePlugin_UnknownOrMissingSystemIsNoStatisticClient()
        {
            var plugin = Validate("se,ac#PLUGIN");
            Assert.True(plugin.IsPlugin);
            Assert.False(plugin.IsStatisticClient);
            Assert.True(plugin.ParameterReceived);

            // A missing system, or an empty one after '#', is accepted but gives no statistic
            // client.
            Assert.False(Validate("st").IsStatisticClient);
            Assert.False(Validate("st#").IsStatisticClient);
            Assert.True(Validate("st", pbp: PlayByPlayOnConnect.LastPBP).PlayByPlayOnConnect);
        }
    }
}
