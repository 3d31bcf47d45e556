using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixvonex.Tests;

public class GameTests
{
    [Fact]
    public void JoinRoom_StartsAGameWithTheBots_WhenTheRoomIsFull()
    {
        using Game game = new Game();
        // The bots take colours 0 and 1, then the players take the next seats in the order they
        // joined.
        Assert.Equal(new[] { "Goshi", "Goshi2", game.a.nickname, game.b.nickname }, game.start.inRoomPlayers.Select(p => p.nickname));
        Assert.Equal(new[] { 0, 1, 2, 3 }, game.start.inRoomPlayers.Select(p => p.color));
        Assert.Equal((2, 3), (game.a.color, game.b.color));
        Assert.All(game.start.inRoomPlayers, p => Assert.Equal(3, p.health));
        // A round holds 4 to 6 shells, of which 1 or 2 are live (type 1).
        Assert.InRange(game.start.bullets.Count, 4, 6);
        Assert.InRange(game.start.bullets.Count(b => b.type == 1), 1, 2);
        Assert.Equal(1, game.start.rounds);
        string roomId = Database.Find(game.a.nickname).inRoomId;
        // Both players are stored with the same room id, and it is never "".
        Assert.NotEqual("", roomId);
        Assert.Equal(roomId, Database.Find(game.b.nickname).inRoomId);
    }

    [Fact]
    public void Rejoin_SendsTheRoomAgain_AndThePlayerIsBackInIt()
    {
        using Game game = new Game();
        // The player leaves mid-game, and the seat stays theirs.
        game.b.Dispose();
        Database.WaitUntil(game.b.nickname, p => !p.IsOnline);
        using Client back = new Client(game.server) { nickname = game.b.nickname };
        back.Send(new Net_Login { nickname = back.nickname, password = "pw" });
        Assert.True(back.WaitFor<Net_LoginRes>().status);

        List<JObject> again = back.Do(new Net_JoinRoom());
        Net_StartAlert alert = again.Of<Net_StartAlert>().Single();
        // A rejoining player gets back their own colour and the current round, not a new one.
        Assert.Equal((game.b.color, 1), (alert.c, alert.rounds));
        Assert.Equal(game.start.bullets.Select(b => b.type), alert.bullets.Select(b => b.type));
        // Rejoining is told 0 in StartingGame.
        Assert.Equal(0, again.Of<Net_StartingGame>().Single().t);

        game.a.Send(new Net_SendMessageInRoom { text = "welcome back" });
        // Receiving room chat shows the new connection is in the room again.
        Assert.Equal("welcome back", back.WaitFor<Net_SendMessageInRoom>().text);
    }

    [Fact]
    public void TurnTimer_PassesTheTurn_ThroughTheBotsToo()
    {
        using Game game = new Game(roomTime: 2);
        // A room time of 2 makes each turn end by timer rather than by a shot.
        int turn = game.turn;
        for (int i = 0; i < 3; i++)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // The turn goes round all four seats, bots included: for example 3 is followed by 0.
            turn = (turn + 1) % 4;
            Assert.Equal(turn, game.a.WaitFor<Net_SendTurn>().t);
            // The bound is half of the 2 s room time, so the turn did not pass at once.
            Assert.True(waited.ElapsedMilliseconds >= 1000, "the turn passed after " + waited.ElapsedMilliseconds + " ms");
            // Each new turn resets the timer to the room time.
            Assert.Equal(2, game.a.WaitFor<Net_GameTimer>().t);
        }
    }

    [Fact]
    public void Shoot_CostsTheTargetHealth_AndTheLastShellStartsANewRound()
    {
        using Game game = new Game();
        int health = 3;
        List<JObject> got = null;
        foreach (Bullets shell in game.start.bullets)
        {
            Client shooter = game.TurnToPlayer();
            // Live shells at Goshi, blanks at oneself: a blank costs nobody health.
            got = shooter.Do(new Net_Shoot { c = shell.type == 1 ? 0 : -1 });
            List<JObject> seen = (shooter == game.a ? game.b : game.a).Sync();
            // Only Goshi loses health: each live shell takes 1, so two live shells take 3 to 1.
            health -= shell.type;
            foreach (List<JObject> messages in new[] { got, seen })
            {
                Assert.Single(messages.Of<Net_ShootRes>());
                Assert.Equal(shell.type == 1 ? new[] { (0, health) } : new (int, int)[0],
                    messages.Of<Net_SendPlayerHealth>().Select(h => (h.color, h.health)));
                // Every shot passes the turn one seat on, whether it was live or blank and whoever
                // it was aimed at.
                Assert.Equal((game.turn + 1) % 4, messages.Of<Net_SendTurn>().Single().t);
            }
            game.turn = got.Of<Net_SendTurn>().Single().t;
        }

        // The last shell of round 1 starts round 2 at once, in the same reply.
        Net_StartAlert round = got.Of<Net_StartAlert>().First();
        Assert.Equal(2, round.rounds);
        Assert.InRange(round.bullets.Count, 4, 6);
        // Each seat holds 4 items in the new round.
        Assert.All(round.inRoomPlayers, p => Assert.Equal(4, p.items.Count));
        Assert.Equal(round.bullets.Select(b => b.type), game.State().bullets.Select(b => b.type));
    }

    [Fact]
    public void Shoot_OutOfTurnIsIgnored()
    {
        using Game game = new Game();
        Client shooter = game.TurnToPlayer();
        Client other = shooter == game.a ? game.b : game.a;
        // A shot out of turn is answered to nobody.
        Assert.Empty(other.Do(new Net_Shoot { c = 0 }).Of<Net_ShootRes>());
        Assert.Empty(shooter.Sync().Of<Net_ShootRes>());
        // No shell was used.
        Assert.Equal(game.start.bullets.Count, game.State().bullets.Count);
    }

    [Fact]
    public void Lose_IsToldWhenHealthFallsToZeroOrBelow()
    {
        using Game game = new Game();
        // Two live shells take b from 3 to 1; b shoots at itself (c = -1) when the turn is its own.
        for (int health = 2; health > 0; health--)
        {
            // Shoots at Goshi until the front shell is live, so each pass costs b exactly 1.
            game.Arrange(s => s.bullets[0].type == 1);
            Client shooter = game.TurnToPlayer();
            List<JObject> got = shooter.Do(new Net_Shoot { c = shooter == game.b ? -1 : game.b.color });
            // Health goes 2, then 1.
            Assert.Equal((game.b.color, health), got.Of<Net_SendPlayerHealth>().Select(h => (h.color, h.health)).Single());
            game.turn = got.Of<Net_SendTurn>().Single().t;
        }

        // A double shot takes it to -1.
        Client holder = null;
        // Item 0 is the double shot. Its holder may not be the shooter: it doubles the next shot
        // whoever fires it.
        game.Arrange(s => s.bullets[0].type == 1 && (holder = game.Holder(s, 0)) != null);
        Client last = game.TurnToPlayer();
        holder.Do(new Net_SendItem { i = 0 });
        last.Send(new Net_Shoot { c = last == game.b ? -1 : game.b.color });
        // Nothing is synced after the shot, so b's messages are read up to the passing of the
        // turn.
        List<JObject> told = game.b.Until<Net_SendTurn>();
        // 1 minus a doubled shot gives -1.
        Assert.Equal(-1, told.Of<Net_SendPlayerHealth>().Single().health);
        Assert.Single(told.Of<Net_SendLose>());
        // Only the player who fell to zero or below is told.
        Assert.Empty(game.a.Until<Net_SendTurn>().Of<Net_SendLose>());
    }

    [Fact]
    public void Items_ChangeLookHealAndBreak()
    {
        using Game game = new Game();
        Client holder = null;

        // A blank: there are always two or more of them, and only the current one turns.
        Net_StartAlert before = game.Arrange(s => s.bullets[0].type == 0 && (holder = game.Holder(s, 1)) != null);
        // Item 1 turns the front shell from live to blank or back.
        holder.Do(new Net_SendItem { i = 1 });
        Net_StartAlert after = game.State();
        Assert.Equal(before.bullets.Select((b, k) => k == 0 ? 1 - b.type : b.type), after.bullets.Select(b => b.type));
        // The used item is gone from the holder's seat.
        Assert.DoesNotContain(1, game.Seat(after, holder).items);

        before = game.Arrange(s => (holder = game.Holder(s, 2)) != null);
        // Item 2 tells only its user the type of the front shell.
        Assert.Equal(before.bullets[0].type, holder.Do(new Net_SendItem { i = 2 }).Of<Net_SendBulletType>().Single().t);

        before = game.Arrange(s => (holder = game.Holder(s, 3)) != null);
        holder.Send(new Net_SendItem { i = 3 });
        foreach (Client player in new[] { game.a, game.b })
        {
            Net_SendPlayerHealth healed = player.WaitFor<Net_SendPlayerHealth>();
            // Item 3 heals its holder by 1, and both players are told.
            Assert.Equal((holder.color, game.Seat(before, holder).health + 1), (healed.color, healed.health));
        }

        before = game.Arrange(s => (holder = game.Holder(s, 5)) != null && s.bullets.Count > 1);
        holder.Do(new Net_SendItem { i = 5 });
        // Item 5 removes the front shell and keeps the rest in order.
        Assert.Equal(before.bullets.Skip(1).Select(b => b.type), game.State().bullets.Select(b => b.type));

        // The last shell can't be broken: it stays to be shot.
        before = game.Arrange(s => (holder = game.Holder(s, 5)) != null && s.bullets.Count == 1);
        holder.Do(new Net_SendItem { i = 5 });
        Assert.Single(game.State().bullets);
        Assert.Single(game.TurnToPlayer().Do(new Net_Shoot { c = 0 }).Of<Net_ShootRes>());
    }

    [Fact]
    public void Items_DoubleShotAndAdrenaline_AndOnlyWhenHeld()
    {
        using Game game = new Game();
        Client holder = null;

        Net_StartAlert before = game.Arrange(s => !game.Seat(s, game.a).items.Contains(2));
        // An item that is not held gets no answer.
        Assert.Empty(game.a.Do(new Net_SendItem { i = 2 }).Of<Net_SendBulletType>());

        before = game.Arrange(s => (holder = game.Holder(s, 4)) != null);
        // With adre = 1, the holder of item 4 uses item 2 without holding it, and item 4 is spent
        // instead.
        Assert.Equal(before.bullets[0].type, holder.Do(new Net_SendItem { i = 2, adre = 1 }).Of<Net_SendBulletType>().Single().t);
        Assert.DoesNotContain(4, game.Seat(game.State(), holder).items);

        before = game.Arrange(s => s.bullets[0].type == 1 && (holder = game.Holder(s, 0)) != null);
        Client shooter = game.TurnToPlayer();
        holder.Do(new Net_SendItem { i = 0 });
        Net_SendPlayerHealth hit = shooter.Do(new Net_Shoot { c = 1 }).Of<Net_SendPlayerHealth>().Single();
        // The doubled live shell takes 2 from Goshi2, seat 1.
        Assert.Equal((1, before.inRoomPlayers[1].health - 2), (hit.color, hit.health));
    }

    [Fact]
    public void Chat_ReachesTheRoom_And6testPassesTheTurn()
    {
        using Game game = new Game();
        foreach (List<JObject> messages in new[] { game.a.Do(new Net_SendMessageInRoom { text = "hello" }), game.b.Sync() })
        {
            Net_SendMessageInRoom chat = messages.Of<Net_SendMessageInRoom>().Single();
            Assert.Equal(("hello", game.a.nickname), (chat.text, chat.nickname));
            // Ordinary chat keeps the turn.
            Assert.Empty(messages.Of<Net_SendTurn>());
        }

        List<JObject> got = game.b.Do(new Net_SendMessageInRoom { text = "6test" });
        // "6test" passes the turn one seat on and is still relayed as chat.
        Assert.Equal((game.turn + 1) % 4, got.Of<Net_SendTurn>().Single().t);
        Assert.Equal("6test", got.Of<Net_SendMessageInRoom>().Single().text);
    }

    [Fact]
    public void AnimationAndMovement_AreRelayedToTheRoom()
    {
        using Game game = new Game();
        game.a.Send(new Net_syncAnim());
        game.a.Send(new Net_syncMovement());
        // Both relays reach b in the order they were sent.
        Assert.Equal(new[] { NetOP.AnimationMovment, NetOP.StopAnimMovment },
            game.b.Until<Net_syncMovement>().Select(m => (NetOP)(int)m["OP"]).Where(op => op != NetOP.KeepAlive));
    }

    [Fact]
    public void Disconnect_MarksThePlayerOffline_AndAnEmptyRoomIsDeleted()
    {
        using Game game = new Game();
        game.b.Dispose();
        Database.WaitUntil(game.b.nickname, p => !p.IsOnline);
        // A player who leaves keeps their seat, marked offline.
        Assert.False(game.Seat(game.State(), game.b).isOnline);

        game.a.Dispose();
        Database.WaitUntil(game.a.nickname, p => !p.IsOnline);
        // The room is deleted only once nobody in it is online.
        game.server.WaitForOutput("Deleting Room");
        using Client back = new Client(game.server) { nickname = game.a.nickname };
        back.Send(new Net_Login { nickname = back.nickname, password = "pw" });
        back.WaitFor<Net_LoginRes>();
        // After the deletion, joining finds no live room to send.
        Assert.Empty(back.Do(new Net_JoinRoom()).Of<Net_StartAlert>());
    }
}
