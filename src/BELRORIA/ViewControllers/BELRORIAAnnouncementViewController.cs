/*
 * A view bound to the embedded Settings.bsml markup that exposes a single Title text, notifying
 * the markup whenever it changes.
 */
using System.Reflection;
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.Attributes;
using BeatSaberMarkupLanguage.ViewControllers;

namespace BELRORIA.ViewControllers
{
    public class BELRORIAAnnouncementViewController : BSMLViewController
    {
        public override string Content => BeatSaberMarkupLanguage.Utilities.GetResourceContent(Assembly.GetExecutingAssembly(), "BELRORIA.Resources.BSML.Settings.bsml");

        private string _title;
        

        [UIValue("title")]
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                NotifyPropertyChanged(nameof(Title));
            }
        }
    }
}
