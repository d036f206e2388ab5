/*
 * Boots the scene with a running brain and checks that the camera, the face with its music, avatar
 * and viewer parts, and the agent client exist, and that the client reaches that brain.
 */
using UnityEngine;
using Xunit;

namespace Ixmero.Tests
{
    public class StartTests
    {
        [Fact]
        public void BootBuildsTheSceneAndFindsTheBrain()
        {
            using var brain = new Brain();
            using var w = new World();
            // The brain's address is stored before boot so the client can read it as it starts up.
            PlayerPrefs.SetString(AgentClient.BrainUrlKey, brain.Url);
            w.Boot();

            Assert.NotNull(Camera.main);
            var face = Object.FindFirstObjectByType<IxmeroFace>();
            Assert.NotNull(face);
            Assert.NotNull(face.GetComponent<ShowMusic>());
            Assert.NotNull(face.GetComponent<OrbAvatar>());
            Assert.NotNull(Object.FindFirstObjectByType<ShowViewer>());
            var client = face.GetComponent<AgentClient>();
            // Passes once the client reports a brain; on timeout the client's connection status is
            // shown as the failure message.
            Assert.True(w.RunUntil(() => client.Brain != ""), client.ConnectionStatus);
            Assert.Equal(brain.Url, client.Brain);
        }
    }
}
