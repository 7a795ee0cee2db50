/*
 * Declares a settings class whose constructor and two settings event handlers all have empty
 * bodies, so none of them acts.
 */
using System.ComponentModel;

namespace HYPLUGIN.Properties {
    internal sealed class Settings {
        
        public Settings() {
        }
        
        private void SettingChangingEventHandler(object sender, System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, CancelEventArgs e) {
        }
    }
}
