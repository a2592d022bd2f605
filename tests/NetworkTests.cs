/*
 * Checks the multiplayer path. PhotonView.Sent records every RPC a view sends, and Receive
 * delivers one as if it came from a given player. With gameMode 1 and the local player as master,
 * the doll sends its state, size, wind, bonk and laugh RPCs. With another actor as master, it
 * waits for those RPCs and acts only on ones from the master.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Matriochka.Tests;

public class NetworkTests
{
    /// <summary>
    /// Arguments of the latest RPC with this method and target, optionally only one sent from the
    /// given doll's view.
    /// </summary>
    private static object[] Sent(string method, RpcTarget target, MatAI from = null) =>
        PhotonView.Sent.LastOrDefault(s => s.method == method && s.target == target && (from == null || s.view == from.GetComponent<PhotonView>())).args;

    [Fact]
    public void TheMasterSendsStateSpringAndSizesAndPlaysThroughRpcs()
    {
        World.Fresh();
        GameManager.gameMode = 1;
        PlayerAvatar player = PlayerAvatar.instance;
        MatAI doll = World.Doll(new Vector3(0f, 0f, -22f));
        // On spawn the master sends the size and the state, with the player's view ID as target
        // and a third value between 0.99 and 1.
        Assert.Equal(new object[] { 0, false, false, 0 }, Sent("MatSizeRPC", RpcTarget.Others));
        object[] state = Sent("MatStateRPC", RpcTarget.Others);
        Assert.Equal(((int)MatAI.State.Hunt, player.photonView.ViewID), ((int)state[0], (int)state[1]));
        Assert.InRange((float)state[2], 0.99f, 1f);

        Assert.True(World.RunUntil(() => Sent("MatBonkRPC", RpcTarget.All) != null, 5f));
        Assert.Contains(Sounds.Bonk, Sound.Played);

        PhysGrabObject body = World.Body(doll).GetComponent<PhysGrabObject>();
        // Grabbing the body at the key's position makes the master send a wind RPC whose second
        // argument is true.
        player.GetComponent<PhysGrabber>().Grab(body, doll.transform.parent.Find("Visuals/MatModel/bottom/key").position);
        Engine.Step();
        Assert.Equal(true, Sent("MatWindRPC", RpcTarget.Others)[1]);
        player.GetComponent<PhysGrabber>().Release();

        EnemyHealth health = doll.GetComponent<EnemyHealth>();
        // Leaving 100 health sends the laugh on the next frame. 1.2 s later the doll has split,
        // and the doll and its new child each send a size RPC with different arguments.
        health.Hurt(health.healthCurrent - 100, Vector3.back);
        Engine.Step();
        Assert.NotNull(Sent("MatLaughRPC", RpcTarget.All));
        Assert.Contains(Sounds.Laugh, Sound.Played);
        Engine.Run(1.2f);
        Assert.Equal(new object[] { 1, false, true, 0 }, Sent("MatSizeRPC", RpcTarget.Others, doll));
        MatAI child = Object.FindObjectsOfType<MatAI>().Single(d => d != doll);
        Assert.Equal(new object[] { 1, true, false, 1 }, Sent("MatSizeRPC", RpcTarget.Others, child));

        child.GetComponent<EnemyHealth>().Hurt(999, Vector3.back);
        Engine.Run(1.1f);
        // Unity's bool conversion is false for a destroyed object, so the killed child is gone
        // within 1.1 s.
        Assert.False(child);
    }

    [Fact]
    public void AClientMirrorsTheMasterAndIgnoresOthers()
    {
        World.Fresh();
        GameManager.gameMode = 1;
        var master = new Player { ActorNumber = 2 };
        // Actor 2 is master, so this instance is a client: the doll stays in Spawn and does not
        // move on its own.
        PhotonNetwork.MasterClient = master;
        PlayerAvatar player = PlayerAvatar.instance;
        MatAI doll = World.Doll(new Vector3(0f, 0f, -15f));
        PhotonView view = doll.GetComponent<PhotonView>();
        Engine.Run(1f);
        Assert.Equal(MatAI.State.Spawn, doll.state);
        Assert.Equal(Vector3.zero, doll.GetComponent<EnemyNavMeshAgent>().AgentVelocity);

        view.Receive(master, "MatStateRPC", (int)MatAI.State.Hunt, player.photonView.ViewID, 0.5f);
        Assert.Equal(MatAI.State.Hunt, doll.state);
        Assert.Same(player, World.Target(doll));
        Engine.Run(1f);
        // The client changes wind on its own after the state RPC: 0.5 becomes 0.45 one second
        // later.
        Assert.Equal(0.45f, World.Field<float>(doll, "wind"), 2);

        view.Receive(master, "MatWindRPC", 0.9f, true);
        Engine.Run(0.3f);
        // A wind RPC of 0.9 with true leads to 0.7 after 0.3 s.
        Assert.Equal(0.7f, World.Field<float>(doll, "wind"), 2);

        view.Receive(master, "MatSizeRPC", 1, false, true, 0);
        Assert.Equal(1, doll.size);
        // Size 1 from the master leaves two MatShell objects in the scene.
        Assert.Equal(2, Object.FindObjectsOfType<MatShell>().Length);

        var stranger = new Player { ActorNumber = 3 };
        // RPCs from actor 3, who is not the master, change neither state, size nor target.
        view.Receive(stranger, "MatStateRPC", (int)MatAI.State.RunDown, -1, 0.1f);
        view.Receive(stranger, "MatSizeRPC", 2, false, true, 1);
        Assert.Equal((MatAI.State.Hunt, 1), (doll.state, doll.size));
        Assert.Same(player, World.Target(doll));
    }
}
