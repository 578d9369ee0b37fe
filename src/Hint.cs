/*
 * Adds a "Hint" pause-menu button when the dialog table has a key for the current map and room;
 * Load subscribes the handler and Unload removes it.
 */
namespace Celeste.Mod.Linja;


public class Hint {

    public static void Load() {
        Everest.Events.Level.OnCreatePauseMenuButtons += onCreatePauseMenuButtons;
    }

    public static void Unload() {
        Everest.Events.Level.OnCreatePauseMenuButtons -= onCreatePauseMenuButtons;
    }



    private static void onCreatePauseMenuButtons(Level level, TextMenu menu, bool minimal) {
        // For example, SID "a/b" in room "1-2" gives the key "a_b_hint_1_2".
        string hintKey = level.Session.Area.GetSID().Replace('/', '_') + "_hint_" + level.Session.Level.Replace('-', '_');
        if (Dialog.Has(hintKey)) {
            menu.Insert(3, new TextMenu.Button("Hint").Pressed(() => {
                        // The game unpauses before the MiniTextbox is added.
                        level.Unpause();
                        level.Add(new MiniTextbox(hintKey));
                    }));
        }
    }
    

}
