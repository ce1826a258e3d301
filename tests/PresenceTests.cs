/*
 * Checks what players see and hear of the Shy Guy in each state. A spawned instance is driven
 * through the idle, rage, chase and attack states by making the local player face him, and by
 * hurting him. After each change the tests check the clip playing on his animation component, his
 * bone pose, his material overlay and the clips on his voice, sting and music audio sources.
 */
using System.Linq;
using ShyGuy;
using UnityEngine;
using Xunit;
using State = ShyGuy.ShyGuyAI.State;

namespace ShyGuy.Tests;

public class PresenceTests
{
    /// <summary>
    /// Single throws unless exactly one animation state reports playing, so every use also asserts
    /// that no two clips overlap.
    /// </summary>
    static string Playing(ShyGuyAI ai) => ai.anim.Cast<AnimationState>().Single(s => ai.anim.IsPlaying(s.name)).name;

    [Fact]
    public void EachStatePlaysItsClipsWithHisFeetOnTheFloorLongArmsAndAnOpenJaw()
    {
        var (level, ai) = Host.Spawn();
        Assert.Equal("idle2", Playing(ai));
        var bones = ai.skin.bones.ToDictionary(b => b.name);
        // The arm bone's local height must be -1.5 times the configured ArmLength, compared to
        // three decimal places.
        Assert.Equal(-1.5f * Plugin.ArmLength.Value, bones["Bone_012"].localPosition.y, 3);
        var baked = new Mesh();
        ai.skin.BakeMesh(baked);
        // Baked vertices are taken into world space with only the skin's rotation and position,
        // and the lowest one must lie within 5 cm of height zero.
        float lowest = baked.vertices.Min(v => (ai.skin.transform.position + ai.skin.transform.rotation * v).y);
        Assert.InRange(lowest, -0.05f, 0.05f);
        // The idle jaw rotation is saved here so the panic pose can later be shown to differ from
        // it by more than 30 degrees.
        var jaw = bones["lowerjaw"].localRotation;

        Host.Face(level.Player, ai, 4f);
        Assert.True(Host.Run(5f, () => ai.state == State.Rage));
        // A short step lets the new state start its clip before the clip name is read.
        Host.Run(0.1f);
        Assert.Equal("panicstart", Playing(ai));
        // Equality with Time.time means the flag was set during this same frame, not on an earlier
        // one.
        Assert.Equal(Time.time, SemiFunc.DoNotLookShownAt);   // the target is told not to look
        Assert.True(Host.Run(2f, () => Playing(ai) == "panic"));
        Assert.True(Quaternion.Angle(jaw, bones["lowerjaw"].localRotation) > 30f);
        // The wait is bounded by the RageSeconds setting, so rage must end on that timer.
        Assert.True(Host.Run(Plugin.RageSeconds.Value, () => ai.state == State.Chase));
        Host.Run(0.1f);
        Assert.Equal("attackrunstart", Playing(ai));
        Assert.True(Host.Run(10f, () => ai.state == State.Attack));
        Host.Run(0.1f);
        Assert.Equal("attackjump", Playing(ai));
    }

    [Fact]
    public void AHurtFlashesHisOwnMaterialsRed()
    {
        var (_, ai) = Host.Spawn();
        // The array is read once before the hurt, so the flash is checked on these same material
        // objects.
        var mats = ai.skin.materials;
        Assert.All(mats, m => Assert.Equal(Color.red, m.GetColor("_ColorOverlay")));
        ai.GetComponent<EnemyHealth>().Hurt(1, Vector3.forward);
        Host.Run(0.05f);
        Assert.All(mats, m => Assert.True(m.GetFloat("_ColorOverlayAmount") > 0.5f));
        Assert.Contains(ShyAssets.Hurt, ai.sting.OneShots);
    }

    [Fact]
    public void HisVoiceAndTheMusicFollowHisStateForTheTargetAndForPlayersNearby()
    {
        var (level, ai) = Host.Spawn();
        // Comparing tuples checks the idle crying clip, its looping and its playback in one
        // assertion.
        Assert.Equal((ShyAssets.Crying, true, true), (ai.voice.clip, ai.voice.loop, ai.voice.isPlaying));
        Assert.Equal(Plugin.CryDistance.Value, ai.voice.maxDistance);
        Host.Face(level.Player, ai, 4f);
        Assert.True(Host.Run(5f, () => ai.state == State.Rage));
        Host.Run(0.1f);
        // On rage the voice first switches to the one-shot transition clip, and only later to the
        // looping RageLoop.
        Assert.Equal((ShyAssets.DocileToRage, false), (ai.voice.clip, ai.voice.loop));
        Assert.Equal(ShyAssets.EnragingTarget, ai.music.clip);
        Assert.Contains(ShyAssets.Jumpscare, ai.music.OneShots);
        Assert.True(Host.Run(3f, () => ai.voice.clip == ShyAssets.RageLoop && ai.voice.loop));
        Assert.True(Host.Run(Plugin.RageSeconds.Value, () => ai.state == State.Chase));
        Host.Run(0.1f);
        Assert.Equal((ShyAssets.ChaseTarget, 0.8f), (ai.music.clip, ai.music.volume));
        Assert.Equal(ShyAssets.RageLoop, ai.voice.clip);

        // A second instance is hurt by a player 3 m to his right while the local player stands 10
        // m behind him looking down, so the rage targets someone else and the local player hears
        // the non-target music, quieter.
        var (other, calm) = Host.Spawn();
        var target = global::Level.AddPlayer("Target", calm.transform.position + calm.transform.right * 3f, 2);
        global::Level.LookAt(other.Player, new Vector3(0f, -10f, 0.1f));
        other.Player.transform.position = calm.transform.position + calm.transform.forward * -10f;
        calm.GetComponent<EnemyHealth>().ObjectHurt(target, 1, Vector3.forward);
        Assert.True(Host.Run(0.5f, () => calm.state == State.Rage));
        Host.Run(0.1f);
        Assert.Equal(ShyAssets.EnragingNonTarget, calm.music.clip);
        Assert.InRange(calm.music.volume, 0.3f, 0.6f);
    }
}
