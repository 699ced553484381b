/*
 * Calls the static WSHandler methods against the stub server and checks their results, mostly for
 * the 'ws-establishment' entry seeded by StubServer. Some calls change server state, marking query
 * 11, task 12 and APP-B as done, and those changes last for the rest of the fixture's lifetime.
 */
using MicroIO.Core.Types;
using MicroIOAutoUpdatesService.WebService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Updates.Common;
using Xunit;

namespace ElnoVan.Tests
{
    [Collection("Server")]
    public class WSHandlerTests
    {
        private const string Euid = "ws-establishment";
        private readonly StubServer server;

        public WSHandlerTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void SaveSystemInfo_IsOk()
        {
            Assert.True(WSHandler.SaveSystemInfo(Euid, new List<CKeyValue<string, string>> { new CKeyValue<string, string>("OS", "Linux") }).Ok);
            // Besides the Ok result, waits until the logged request shows the posted key/value
            // pair in its body.
            StubServer.Wait(() => server.Received("SaveSystemInfo?eUid=" + Euid, "\"Key\":\"OS\""));
        }

        [Fact]
        public void MarcarComoExecutada_TakesThePedidoOffThePendingList()
        {
            PedidosEstablecimento pedidos = WSHandler.GetPedidoPorEstabelecimento(Euid);
            Assert.Equal("SELECT 1", pedidos.Queries.Single().Value);
            Assert.Equal("Reiniciar", pedidos.Tasks.Single().Value);

            Assert.True(WSHandler.QueryMarcarComoExecutada(pedidos.Queries[0].Key, "1 linha", true).Ok);
            Assert.True(WSHandler.TaskMarcarComoExecutada(pedidos.Tasks[0].Key, "feito", true).Ok);
            // Marking the same query a second time fails because it is no longer pending.
            Assert.False(WSHandler.QueryMarcarComoExecutada(pedidos.Queries[0].Key, "1 linha", true).Ok);

            pedidos = WSHandler.GetPedidoPorEstabelecimento(Euid);
            Assert.Empty(pedidos.Queries);
            Assert.Empty(pedidos.Tasks);
        }

        [Fact]
        public void GetApplicationsInfoList_ListsTheEstablishmentsApps()
        {
            Assert.Equal(new[] { "App A", "App B" }, WSHandler.GetApplicationsInfoList(Euid).Select(p => p.ApplicationName));
            // An unknown establishment yields an empty list rather than null, which Assert.Empty
            // would reject.
            Assert.Empty(WSHandler.GetApplicationsInfoList("unknown"));
        }

        [Fact]
        public void GetVersionToUpdate_GivesTheOrderedVersionAboveTheCurrentOne()
        {
            Assert.Equal(new Version(2, 0, 0, 0), WSHandler.GetVersionToUpdateApplicationAsync(Euid, "APP-A", "App A", "1.0.0.0"));
            Assert.Null(WSHandler.GetVersionToUpdateApplicationAsync(Euid, "APP-A", "App A", "2.0.0.0"));
        }

        [Fact]
        public async Task CheckApplicationNeedsToBeUpdated_UntilMarkedAsUpdated()
        {
            Assert.True(await WSHandler.CheckApplicationNeedsToBeUpdated(Euid, "APP-B", "App B"));
            // Only VersionMajor is set; after this mark the same check is expected to report
            // false.
            Assert.True(WSHandler.MarkAsUpdated(new WSMarkAsUpdatedMessage { ApplicationId = "APP-B", EstabelecimentoUID = Euid, Posto = "test", VersionMajor = 3 }).Ok);
            Assert.False(await WSHandler.CheckApplicationNeedsToBeUpdated(Euid, "APP-B", "App B"));
        }
    }
}
