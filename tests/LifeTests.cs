/*
 * Runs a spawned ShyGuyAI through the test host frame by frame and checks which states it passes
 * through and what it does to the player. Each test starts from Host.Spawn, then steers the scene
 * by moving the player, aiming the player's view, switching lights or shortening the enemy
 * parent's timers. Host.Run then waits for a condition within a time limit. Watch records the
 * distinct states seen along the way, so a test can assert both the order of states and the one it
 * ended in.
 */
using System.Collections.Generic;
using System.Linq;
using ShyGuy;
using UnityEngine;
using Xunit;
using State = ShyGuy.ShyGuyAI.State;

namespace ShyGuy.Tests;

public class LifeTests
{
    // Frames until the condition holds, noting every state he passes through.
    static List<State> Watch(ShyGuyAI ai, float seconds, System.Func<bool> until, System.Action each = null)
    {
        var seen = new List<State> { ai.state };
        Host.Run(seconds, () =>
        {
            if (seen[^1] != ai.state) seen.Add(ai.state);
            each?.Invoke();
            return until();
        });
        return seen;
    }

    [Fact]
    public void CalmHeSpawnsAwayCriesRoamsOrSitsAndLeavesWhenTheTimerEndsThenComesBack()
    {
        var (level, ai) = Host.Spawn();
        // Aims the player's view at a point below the floor near the origin, so the run begins
        // with him not being looked at.
        global::Level.LookAt(level.Player, new Vector3(0f, -10f, 0.1f));
        Assert.True(Vector3.Distance(ai.transform.position, Vector3.zero) >= 10f);
        // Waits until he is roaming and his agent is actually moving faster than 1 unit per
        // second, not merely in the Roam state.
        var seen = Watch(ai, 60f, () => ai.state == State.Roam && ai.GetComponent<Enemy>().NavMeshAgent.AgentVelocity.magnitude > 1f);
        Assert.Equal(State.Roam, seen[^1]);
        var body = ai.GetComponent<Enemy>().Rigidbody;
        for (int roam = 0; roam < 2; roam++)   // each roam ends on arrival, not when the stall timer runs out
        {
            Assert.True(Host.Run(60f, () => ai.state == State.Roam));
            Assert.True(Host.Run(20f, () => ai.state != State.Roam) && body.notMovingTimer < 1f);
        }
        var parent = ai.GetComponentInParent<EnemyParent>();
        // Cutting the remaining spawn time to 0.05 seconds makes him leave within the one-second
        // run instead of waiting out his real stay.
        parent.SpawnedTimer = 0.05f;
        Assert.True(Host.Run(1f, () => !ai.gameObject.activeInHierarchy));
        Assert.Equal(State.Despawn, ai.state);
        // On leaving, the time he stays away is set somewhere from 50 to 120 seconds; shortening
        // it next brings him back in Spawn.
        Assert.InRange(parent.DespawnedTimer, 50f, 120f);
        parent.DespawnedTimer = 0.05f;
        Assert.True(Host.Run(1f, () => ai.gameObject.activeInHierarchy && ai.state == State.Spawn));
    }

    [Fact]
    public void HisSeenFaceSetsHimOffToChaseAndStrikeUntilTheTargetIsDeadThenHeCalmsDown()
    {
        var (level, ai) = Host.Spawn();
        var p = level.Player;
        p.playerHealth.health = Plugin.HitDamage.Value + 1;   // the first hit leaves him 1
        Host.Face(p, ai, 4f);
        // Each frame re-aims the player's view at his head, so his face stays seen while he moves;
        // the watch stops once health is down to 1.
        var seen = Watch(ai, 30f, () => p.playerHealth.health == 1, () => global::Level.LookAt(p, ai.head.position));
        Assert.Equal(new[] { State.Idle, State.Rage, State.Chase, State.Attack }, seen.Take(4));
        Assert.Equal(State.Recover, seen[^1]);
        Assert.True(p.isTumbling);
        // Precision 1 means the knock force must match the setting to within 0.05.
        Assert.Equal(Plugin.KnockForce.Value, p.tumble.lastForce.magnitude, 1);
        seen = Watch(ai, 60f, () => ai.state == State.GetUp);
        Assert.True(p.deadSet);
        // Everything before the first Cooldown is dropped, and the rest must be exactly these
        // three, so he calms before getting up.
        Assert.Equal(new[] { State.Cooldown, State.Calm, State.GetUp }, seen.SkipWhile(s => s != State.Cooldown));
    }

    [Fact]
    public void InstantKillEndsThePlayerWithTheFirstHit()
    {
        var (level, ai) = Host.Spawn();
        // InstantKill is a shared setting, so the finally block turns it off again even when an
        // assertion fails.
        Plugin.InstantKill.Value = true;
        try
        {
            Host.Face(level.Player, ai, 2f);
            // Health below 100 marks the first hit, and by then the player must already be dead.
            Assert.True(Host.Run(30f, () => level.Player.playerHealth.health < 100));
            Assert.True(level.Player.deadSet);
        }
        finally
        {
            Plugin.InstantKill.Value = false;
        }
    }

    [Fact]
    public void InTheDarkHisFaceCountsOnlyWhenLitByTheFlashlight()
    {
        var (level, ai) = Host.Spawn();
        // With the lamp off, facing him from 9 units for 5 seconds must not start a rage; once the
        // flashlight is on, the same view must.
        level.Lamp.enabled = false;
        Host.Face(level.Player, ai, 9f);
        Assert.False(Host.Run(5f, () => ai.state == State.Rage));
        level.Player.flashlightController.LightActive = true;
        Assert.True(Host.Run(5f, () => ai.state == State.Rage));
    }

    [Fact]
    public void HeDoesNotLeaveWhileHuntingAndAStunDuringRageResumesTheRage()
    {
        var (level, ai) = Host.Spawn();
        Host.Face(level.Player, ai, 4f);
        Assert.True(Host.Run(5f, () => ai.state == State.Rage));
        var parent = ai.GetComponentInParent<EnemyParent>();
        parent.SpawnedTimer = 0.05f;
        Host.Run(1f);
        Assert.Equal(State.Rage, ai.state);
        // The shortened spawn timer did not send him away: while raging, it was put back above 29
        // seconds.
        Assert.True(parent.SpawnedTimer > 29f);
        ai.GetComponent<Enemy>().Stun(1f);
        Assert.True(Host.Run(0.5f, () => ai.state == State.Stun));
        var seen = Watch(ai, 3f, () => ai.state != State.Stun);
        Assert.Equal(State.Rage, seen[^1]);
        // After the stun he is back in Rage, and he reaches Chase within one full RageSeconds.
        Assert.True(Host.Run(Plugin.RageSeconds.Value, () => ai.state == State.Chase));
    }

    [Fact]
    public void ACrawlingPlayerUnderCoverIsCrawledAfterStruckAndLeftWhenDead()
    {
        var (level, ai) = Host.Spawn();
        // Marks the session as in a room and as master, so the RPCs he sends end up in
        // PhotonNetwork.Sent for the check at the end.
        Photon.Pun.PhotonNetwork.InRoom = Photon.Pun.PhotonNetwork.IsMasterClient = true;
        var p = level.Player;
        Host.Face(p, ai, 4f);
        Assert.True(Host.Run(5f, () => ai.state == State.Rage));
        var shelf = level.Shelf.position;
        // The player spends one frame 1.5 units in front of the shelf, then crawls 0.2 behind its
        // centre with the camera lowered to 0.3, under it.
        p.transform.position = shelf + new Vector3(0f, 0f, 1.5f);
        Host.Run(0.1f);
        p.isCrawling = true;
        p.transform.position = shelf + new Vector3(0f, 0f, -0.2f);
        p.localCamera.transform.localPosition = new Vector3(0f, 0.3f, 0f);
        var seen = Watch(ai, 40f, () => p.playerHealth.health < 100);
        Assert.Contains(State.Crawl, seen);
        Assert.Equal(State.Crawl, ai.state);
        Assert.InRange(ai.model.localRotation.eulerAngles.x, 15f, 95f);   // lying along the floor
        Assert.True(ai.head.position.y < 1f);
        Assert.Equal(100 - Plugin.HitDamage.Value, p.playerHealth.health);
        Assert.True(Vector3.Dot(p.tumble.lastForce, ai.transform.position - p.transform.position) > 0f);   // pulled out, toward him
        // Knocked over, the player is out of reach: he pulls back, chases and digs in again.
        Assert.Equal(State.Cooldown, Watch(ai, 60f, () => p.deadSet && ai.state != State.Crawl)[^1]);
        // Distinct keeps first-seen order, so Crawl must be sent before Retract, and no other
        // method containing either word may appear.
        Assert.Equal(new[] { "ShyGuy_CrawlRPC", "ShyGuy_RetractRPC" },
            Photon.Pun.PhotonNetwork.Sent.Select(s => s.method).Where(m => m.Contains("Crawl") || m.Contains("Retract")).Distinct());
    }
}
