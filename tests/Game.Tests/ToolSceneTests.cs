/*
 * Runs the tool scenes through the engine. The editor test first signs in to an admin GameServer
 * that has its own upload folder, changes a soldier's weapon prop, and checks the two 256×256 PNGs
 * that the save writes. The other two tests use Open, which loads a scene without sign-in after
 * resetting the engine, so each call starts from a fresh engine and a new PlayerPrefs folder.
 * After every key press or scene load, a short run of frames lets the scene's Update code react.
 * The poller test hooks Engine.Logged and unhooks it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Jobs 22, 23 and 25: the tool scenes the host opens by name (dotnet run --project host -- scene_...).
public class ToolSceneTests
{
    [Fact]
    public void TheEditorListsTheUnitsSetsAPropByDropdownAndSavesItsPictures()
    {
        // the host signs in before it opens the editor: the save is an admin call
        var server = new GameServer(0, Server.Program.FindData(), admin: true) { UploadDir = Path.Combine(Path.GetTempPath(), "editor-" + Guid.NewGuid().ToString("N")) };
        server.Start();
        try
        {
            // Start signs in on this admin server first, and scene_editor is loaded only after
            // that, because the save is an admin call.
            TestLevel.Start(server);
            Engine.LoadScene("scene_editor");
            Engine.RunFor(0.5f);
            var editor = UnityEngine.Object.FindObjectsOfType<game_editor>().Single();
            Assert.Contains("ZombieTank", editor.units_ddl.options.Select(o => o.text));
            Assert.Equal("Soldier", editor.units_ddl.captionText.text);

            // the weapon's dropdown to a weapon: the save posts the unit with it and its skin without
            var soldier = editor.units[0];
            // The editor's prop rows follow the order of get_keys, so this index picks the
            // obj_weapon row; the label check below confirms the row.
            int k = Array.IndexOf(soldier.get_keys(), "obj_weapon");
            var weapon = editor.props[k].GetComponentInChildren<Dropdown>();
            Assert.Equal("obj_weapon", editor.props[k].GetComponentInChildren<Text>().text);
            Assert.Equal("none", soldier.get_prop("obj_weapon"));
            // Setting value fires the dropdown's change handler, which writes the option into the
            // soldier's props, as the next assertion checks.
            weapon.value = 1;
            string gun = weapon.options[1].text, skin = soldier.get_props_string();
            Assert.Equal(gun, soldier.get_prop("obj_weapon"));

            Program.Call("game_editor", "button_save");
            // The upload lands asynchronously, so the wait polls for up to 10 s until the folder
            // holds exactly two files.
            Assert.True(Engine.RunUntil(() => Directory.Exists(server.UploadDir) && Directory.GetFiles(server.UploadDir).Length == 2, 10f));
            // Sorting by name length puts the "none" picture first only when the gun's name is
            // longer than "none". For example, Handgun makes that file three characters shorter.
            var files = Directory.GetFiles(server.UploadDir).Select(Path.GetFileName).OrderBy(f => f.Length).ToArray();
            Assert.Equal(new[] { "Soldier_" + skin.Replace(gun, "none") + ".png", "Soldier_" + skin + ".png" }, files);
            foreach (var f in files)
            {
                var png = new Texture2D(2, 2);
                Assert.True(png.LoadImage(File.ReadAllBytes(Path.Combine(server.UploadDir, f))));
                // The 2×2 size is only the starting size, because LoadImage resizes the texture to
                // the PNG's own dimensions.
                Assert.Equal((256, 256), (png.width, png.height));
            }
        }
        finally { server.Stop(); if (Directory.Exists(server.UploadDir)) Directory.Delete(server.UploadDir, true); }
    }

    // the host opens these scenes with no sign-in
    static void Open(string scene, string server = "http://localhost")
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        // A new folder name on each call keeps one scene's saved prefs out of the next.
        Scenes.Setup(server, Path.Combine(Path.GetTempPath(), "tool-prefs-" + Guid.NewGuid().ToString("N")), Server.Program.FindData());
        Engine.LoadScene(scene);
        Engine.RunFor(0.2f);
    }

    static void Key(KeyCode k)
    {
        Engine.KeyDown(k);
        Engine.RunFor(0.2f);
    }

    [Fact]
    public void TheGreenRoomKeysPlayAndSwitchTheActorAndTheTrailerPlaysItsClipsInOrder()
    {
        Open("scene_greenroom");
        var room = UnityEngine.Object.FindObjectsOfType<green_room>().Single();
        var first = room.actors[0].entity;
        Assert.Equal(room.actors[0].props, first.custom.get_props_string());
        // Only the first actor starts active; RightArrow then moves activation to the second.
        Assert.Equal(new[] { true, false, false }, room.actors.Select(a => a.entity.gameObject.activeSelf));
        Key(KeyCode.Alpha5);
        Assert.NotNull(first.custom.die_sound);
        Assert.Same(first.custom.die_sound, first.custom.aud.clip);
        Key(KeyCode.RightArrow);
        Assert.Equal(new[] { false, true, false }, room.actors.Select(a => a.entity.gameObject.activeSelf));
        // Each C press swaps the cameras: the first shows only the video camera and the second
        // goes back to the picture camera.
        foreach (bool video in new[] { true, false })
        {
            Key(KeyCode.C);
            Assert.Equal((!video, video), (room.PictureCamera.gameObject.activeSelf, room.VideoCamera.gameObject.activeSelf));
        }

        Open("scene_trailer");
        var trailer = UnityEngine.Object.FindObjectsOfType<trailer_video>().Single();
        var shown = new List<string>();
        // The check runs every frame and records a clip once, when it becomes the single playing
        // player. SingleOrDefault throws if two players play at once. The wait ends after three
        // clips, once none is playing.
        Assert.True(Engine.RunUntil(() =>
        {
            var playing = trailer.videos.Where(v => v.player.isPlaying).Select(v => v.player).SingleOrDefault();
            if (playing != null && shown.LastOrDefault() != playing.name)
            {
                Assert.Same(playing.texture, trailer.image.texture);
                shown.Add(playing.name);
            }
            return shown.Count == 3 && playing == null;
        }, 10f));
        Assert.Equal(new[] { "clip1", "clip2", "clip3" }, shown);
    }

    [Fact]
    public void TheTestPollerGetsTheBattleLogEachSecondThenNotModified()
    {
        var server = new GameServer(0, Server.Program.FindData());
        server.Start();
        var polls = new List<(float time, string line)>();
        // Only poll lines are kept, cut before " / L", so a line becomes for example "2 / 304",
        // stamped with Time.time.
        Action<string> logged = line => { if (line.Contains(" / LastModified=")) polls.Add((Time.time, line.Substring(0, line.IndexOf(" / L")))); };
        Engine.Logged += logged;
        try
        {
            Open("scene_testwww", server.Address);
            Assert.True(Engine.RunUntil(() => polls.Count == 3, 10f));
            // The first poll gets 200 and the later ones get 304 Not Modified, at least 1 s apart.
            Assert.Equal(new[] { "1 / 200", "2 / 304", "3 / 304" }, polls.Select(p => p.line));
            Assert.True(polls[2].time - polls[1].time >= 1f && polls[1].time - polls[0].time >= 1f);
        }
        finally { Engine.Logged -= logged; server.Stop(); }
    }
}
