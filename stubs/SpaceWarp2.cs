/*
 * Stand-in for the SpaceWarp2 mod loader's API, which no registry serves: the mod base class with
 * its lifecycle and a console logger, the app bar that keeps each button's state and callback, and
 * ModSaves, which keeps each registered data object and writes it to the save file as JSON. The
 * loader's and the game's own calls (SaveGame, LoadGame, NewCampaign, AppButton.Click) are made by
 * the host program (example/).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SpaceWarp2.API.Backend.SaveGameManager;
using SpaceWarp2.API.Logging;
using UnityEngine;

namespace SpaceWarp2.API.Logging
{
    public interface ILogger
    {
        void LogInfo(object data);
        void LogWarning(object data);
    }

    internal sealed class ConsoleLogger(string source) : ILogger
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info: {source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {source}] {data}");
    }
}

namespace SpaceWarp2.API.Mods
{
    /// <summary>A mod the loader creates, then calls in this order: pre-init, init, post-init, then campaigns.</summary>
    public abstract class GeneralMod
    {
        protected GeneralMod() => SWLogger = new ConsoleLogger(GetType().Name);

        public ILogger SWLogger { get; }

        public virtual void OnPreInitialized() { }
        public virtual void OnInitialized() { }
        public virtual void OnPostInitialized() { }
        public virtual void OnCampaignLoaded() { }
        public virtual void OnCampaignUnloading() { }
    }
}

namespace SpaceWarp2.UI.API.Appbar
{
    public static class Appbar
    {
        public static List<AppButton> Buttons { get; } = new();

        /// <summary>A second button with the same id replaces the first.</summary>
        public static void RegisterAppButton(string text, string id, Texture2D icon, Action<bool> callback)
        {
            Buttons.RemoveAll(b => b.Id == id);
            Buttons.Add(new AppButton(text, id, icon, callback));
        }
    }

    public sealed class AppButton(string text, string id, Texture2D icon, Action<bool> callback)
    {
        public string Text => text;
        public string Id => id;
        public Texture2D Icon => icon;
        public bool State { get; set; }

        /// <summary>A click flips the state and tells the mod.</summary>
        public void Click()
        {
            State = !State;
            callback(State);
        }
    }
}

namespace SpaceWarp2.API.Backend.SaveGameManager
{
    public delegate void SaveGameCallback<in T>(T data);
    public delegate void LoadGameCallback<in T>(T data);
    public delegate T NewCampaignCallback<T>(T data);
}

namespace SpaceWarp2.API.SaveGameManager
{
    public static class ModSaves
    {
        private sealed record Entry(Type Type, Action<object> Save, Action<object> Load, Func<object, object> New)
        {
            public object Data;
        }

        private static readonly Dictionary<string, Entry> Entries = new();
        private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };

        public static void RegisterSaveLoadGameData<T>(string id, SaveGameCallback<T> onSave, LoadGameCallback<T> onLoad,
            NewCampaignCallback<T> onNewCampaign) where T : new() =>
            Entries[id] = new Entry(typeof(T), d => onSave((T)d), d => onLoad((T)d), d => onNewCampaign((T)d)) { Data = new T() };

        public static void UnRegisterSaveLoadGameData(string id) => Entries.Remove(id);

        /// <summary>The game saving: each data object is filled by its mod, then all are written under their ids.</summary>
        public static void SaveGame(string path)
        {
            foreach (var entry in Entries.Values)
                entry.Save(entry.Data);
            File.WriteAllText(path, JsonSerializer.Serialize(Entries.ToDictionary(e => e.Key, e => e.Value.Data), Json));
        }

        /// <summary>The game loading: each object found in the file is read back and handed to its mod.</summary>
        public static void LoadGame(string path)
        {
            var saved = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))!;
            foreach (var (id, entry) in Entries)
            {
                if (!saved.TryGetValue(id, out var json))
                    continue;
                entry.Data = json.Deserialize(entry.Type, Json);
                entry.Load(entry.Data);
            }
        }

        public static void NewCampaign()
        {
            foreach (var entry in Entries.Values)
                entry.Data = entry.New(entry.Data);
        }
    }
}
