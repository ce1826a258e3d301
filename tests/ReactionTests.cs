/*
 * Checks how the Shy Guy reacts to harm and how his state travels over the network. A hurt is
 * blamed in a fixed order: a thrower passed in with the hurt, then a recent grabber, then the
 * nearest player. Being hurt while calm gives a rage lasting HurtRageSeconds. Dying plays the kill
 * sound and despawns him until the parent's timer runs out. With Photon flags set by hand, the
 * tests record the RPCs he sends as master and feed him RPCs as a client.
 */
using System.Linq;
using Photon.Pun;
using ShyGuy;
using UnityEngine;
using Xunit;
using State = ShyGuy.ShyGuyAI.State;

namespace ShyGuy.Tests;

public class ReactionTests
{
    [Fact]
    public void AHurtIsBlamedOnTheThrowerThenTheGrabberThenTheNearestVisiblePlayer()
    {
        var (level, ai) = Host.Spawn();
        // The player's view is pointed downward, so the later rages come from the hurts.
        global::Level.LookAt(level.Player, new Vector3(0f, -10f, 0.1f));
        var enemy = ai.GetComponent<Enemy>();
        var near = level.Player;
        near.transform.position = ai.transform.position + ai.transform.right * 3f;
        var thrower = global::Level.AddPlayer("Thrower", ai.transform.position + ai.transform.right * -15f, 2);
        var grabber = global::Level.AddPlayer("Grabber", ai.transform.position + ai.transform.forward * -6f, 3);
        // The grabber is listed as grabbing for 0.2 s and then released, which leaves a recent
        // grab that a later plain hurt can be blamed on.
        enemy.Rigidbody.physGrabObject.playerGrabbing.Add(grabber.GetComponent<PhysGrabber>());
        Host.Run(0.2f);
        enemy.Rigidbody.physGrabObject.playerGrabbing.Clear();

        // An explicit thrower outranks the grab, so the first hurt names Thrower even though
        // Grabber grabbed him more recently.
        enemy.Health.ObjectHurt(thrower, 1, Vector3.forward);
        Host.Run(0.2f);
        Assert.True(Host.Logged("Shy Guy was hurt; Thrower threw something at him."));
        Assert.Equal(State.Rage, ai.state);
        enemy.Health.Hurt(1, Vector3.forward);
        Host.Run(0.2f);
        Assert.True(Host.Logged("Shy Guy was hurt; Grabber grabbed and slammed him."));
        // After four more seconds the grab no longer counts, so the blame falls to Player at 3 m
        // rather than Thrower at 15 m.
        Host.Run(4f);
        enemy.Health.Hurt(1, Vector3.forward);
        Host.Run(0.2f);
        Assert.True(Host.Logged("Shy Guy was hurt; Player was right there."));
    }

    [Fact]
    public void AHurtWhileCalmGivesAShortRageAtTheCulprit()
    {
        var (level, ai) = Host.Spawn();
        global::Level.LookAt(level.Player, new Vector3(0f, -10f, 0.1f));
        level.Player.transform.position = ai.transform.position + ai.transform.right * 3f;
        ai.GetComponent<EnemyHealth>().Hurt(1, Vector3.forward);
        Assert.True(Host.Run(0.5f, () => ai.state == State.Rage));
        // The extra 0.2 s allows for frame steps, and the rage must turn into a chase within
        // HurtRageSeconds.
        Assert.True(Host.Run(Plugin.HurtRageSeconds.Value + 0.2f, () => ai.state == State.Chase));
    }

    [Fact]
    public void KilledHePlaysHisDeathSoundAndDespawnsThenComesBackAtFullHealth()
    {
        var (_, ai) = Host.Spawn();
        var health = ai.GetComponent<EnemyHealth>();
        var parent = ai.GetComponentInParent<EnemyParent>();
        // Two lives show that the respawn restores health, because the second pass reads
        // health.health again and must still need exactly that much damage to kill him.
        for (int life = 0; life < 2; life++)
        {
            // This leaves him alive on 1 health, so the next 1-point hurt lands exactly on zero.
            health.Hurt(health.health - 1, Vector3.forward);
            Assert.True(ai.gameObject.activeInHierarchy);
            health.Hurt(1, Vector3.forward);
            // The whole scene is searched because his own object is already inactive, so the kill
            // sound must play from a source that stays active.
            Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.clip == ShyAssets.Killed && s.isPlaying);
            Assert.False(ai.gameObject.activeInHierarchy);
            // Shortening the despawn timer makes the respawn happen within the one-second wait.
            parent.DespawnedTimer = 0.05f;
            Assert.True(Host.Run(1f, () => ai.gameObject.activeInHierarchy));
        }
    }

    [Fact]
    public void AsMasterHeSendsHisStateTargetsAndHitsToThePlayers()
    {
        var (level, ai) = Host.Spawn();
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
        Host.Face(level.Player, ai, 2f);
        // Health dropping below 100 is the sign that a hit landed, which also requires that he
        // raged and chased first.
        Assert.True(Host.Run(30f, () => level.Player.playerHealth.health < 100));
        var sent = PhotonNetwork.Sent.Select(s => (s.method, s.target)).ToList();
        // The state RPC sends the new state first and the previous state second, here Rage after
        // Idle.
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "ShyGuy_StateRPC" && (int)s.args[0] == (int)State.Rage && (int)s.args[1] == (int)State.Idle);
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "ShyGuy_TargetsRPC" && ((int[])s.args[0]).SequenceEqual(new[] { 1 }));
        Assert.Contains(("ShyGuy_HitRPC", RpcTarget.Others), sent);
        // Assert.Single with a value requires the hit sting exactly once locally, next to the
        // HitRPC sent to the other players.
        Assert.Single(ai.sting.OneShots, ShyAssets.Hit);
    }

    [Fact]
    public void AsClientHeTakesStateOnlyFromTheMasterAndReportsTheLocalLook()
    {
        var (level, ai) = Host.Spawn();
        PhotonNetwork.InRoom = true;
        var master = new PhotonMessageInfo(new Player(1, true));
        // This call comes from a player who is not the master, so it must leave the state at Idle.
        ai.ShyGuy_StateRPC((int)State.Chase, (int)State.Rage, new PhotonMessageInfo(new Player(3, false)));
        Assert.Equal(State.Idle, ai.state);
        ai.ShyGuy_StateRPC((int)State.Sit, (int)State.Idle, master);
        Assert.Equal(State.Sit, ai.state);
        ai.ShyGuy_StateRPC((int)State.Crawl, (int)State.Sit, master);
        ai.ShyGuy_CrawlRPC(0.5f, master);
        Host.Run(4f);
        // After the 0.5 crawl RPC, the model must have moved forward from his root by 0.4 to 0.55
        // along his facing.
        Assert.InRange(Vector3.Dot(ai.model.position - ai.transform.position, ai.transform.forward), 0.4f, 0.55f);   // slid as far as the master's reach
        ai.ShyGuy_StateRPC((int)State.Idle, (int)State.Crawl, master);
        Host.Run(1f);
        Host.Face(level.Player, ai, 4f);
        Assert.True(Host.Run(5f, () => PhotonNetwork.Sent.Any(s => s.method == "ShyGuy_SeenRPC")));
        // As a client he only reports the look to the master client, with args[0] equal to 1, and
        // stays Idle himself.
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "ShyGuy_SeenRPC" && s.target == RpcTarget.MasterClient && (int)s.args[0] == 1);
        Assert.Equal(State.Idle, ai.state);
        PhotonNetwork.IsMasterClient = true;
        // Once this instance is master, the same report starts the rage directly.
        ai.ShyGuy_SeenRPC(1);
        Assert.Equal(State.Rage, ai.state);
    }
}
