using Xunit;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Tests
{
    // The rules the vg command's dispatch rests on: which words VgCommand answers on the client,
    // which refusal the server's OnCommand gives first, and the sender limits of its report channels.
    public class Game10Tests
    {
        [Fact]
        public void ClientWords_StayOnTheClient_OnlyInTheirOwnForm_AndOnlyForAnAdmin()
        {
            Assert.True(AdminTools26.RunsOnClient(new[] { "call", "my", "childe" }));
            Assert.True(AdminTools26.RunsOnClient(new[] { "PARTY", "recall" }));
            Assert.True(AdminTools26.RunsOnClient(new[] { "bonds" }));
            // "bonds" with a word after it, and every other verb, go to the server.
            Assert.False(AdminTools26.RunsOnClient(new[] { "bonds", "x" }));
            Assert.False(AdminTools26.RunsOnClient(new[] { "status" }));
            Assert.False(AdminTools26.RunsOnClient(new string[0]));
            Assert.False(AdminTools26.MayRunOnClient(false, new[] { "path" }));
            Assert.True(AdminTools26.MayRunOnClient(true, new[] { "path" }));
        }

        [Fact]
        public void PartyWords_SplitIntoDescribeRecallAndUsage()
        {
            Assert.False(Answers44.IsPartyUsage(new[] { "party" }));
            Assert.False(Answers44.IsPartyRecall(new[] { "party" }));
            Assert.True(Answers44.IsPartyRecall(new[] { "party", "Recall" }));
            Assert.True(Answers44.IsPartyUsage(new[] { "party", "recall", "now" }));
            Assert.False(Answers44.IsPartyCommand(new[] { "parties" }));
        }

        [Fact]
        public void ServerRefusals_RegisterFirst_ThenCharacter_ThenAdmin()
        {
            Assert.Equal(DedicatedRules.RegisterNotReadyText, DedicatedRules.CommandRefusal(false, false));
            Assert.Equal(DedicatedRules.NoCharacterText, DedicatedRules.CommandRefusal(true, false));
            Assert.Null(DedicatedRules.CommandRefusal(true, true));
            Assert.False(AdminTools26.MayRun(false, new[] { "status" }));
            Assert.True(AdminTools26.MayRun(true, new[] { "status" }));
        }

        [Fact]
        public void ReportLimiter_RefillsOneTokenPerRefillTime()
        {
            // As the server's report channel is set up: 4 at once, then one more every 2 s.
            var limiter = new SenderRateLimiter(capacity: 4, refillSeconds: 2.0);
            for (int i = 0; i < 4; i++) Assert.True(limiter.Allow("peer", 10.0));
            Assert.False(limiter.Allow("peer", 10.0));
            Assert.False(limiter.Allow("peer", 11.0));
            Assert.True(limiter.Allow("peer", 12.0));
            // Each sender has its own bucket.
            Assert.True(limiter.Allow("other", 12.0));
        }
    }
}
