namespace Stormbreak.Core.Persistence;

/// Wires concrete documents to their schema-version history.
public static class SaveSchemas {
    /// The settings schema history. V1 stored Volume/Shake; V2 stores
    /// MasterVolume/ScreenShake.
    public static JsonDocumentStore<SettingsDocument>.Migration SettingsMigration(int fromVersion) {
        // Only version 1 has a step. For any other version this returns null.
        switch (fromVersion) {
            case 1:
                return doc => {
                    // A file without Volume gets 0.8.
                    var volume = doc["Volume"]?.GetValue<float>() ?? 0.8f;
                    doc.Remove("Volume");
                    doc["MasterVolume"] = volume;
                    var shake = doc["Shake"];
                    if (shake != null) {
                        doc.Remove("Shake");
                        // true becomes 0.7 and false becomes 0. Without Shake, ScreenShake is left
                        // unset.
                        doc["ScreenShake"] = shake.GetValue<bool>() ? 0.7f : 0f;
                    }
                    return doc;
                };
        }
        return null; // no migration from any other version
    }

    public static JsonDocumentStore<SettingsDocument> Settings(string path)
        => new(path, SettingsDocument.CurrentSchema, SaveJson.Default.SettingsDocument,
               SettingsMigration);

    /// Campaign, unlock, record and aircraft progress.
    public static JsonDocumentStore<ProgressDocument> Progress(string path)
        => new(path, ProgressDocument.CurrentSchema, SaveJson.Default.ProgressDocument);
}
