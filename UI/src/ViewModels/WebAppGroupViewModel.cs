/*
 * Holds a group's name and a section-scoped identifier.
 */
using UI.ViewModels.WebApp.Models;

namespace UI.ViewModels
{
    public class WebAppGroupViewModel : ViewModelBase
    {
        public string Name { get; private set; }
        public WebAppGroupIdentifier Identifier { get; private set; }

        public WebAppGroupViewModel(string name, SectionId sectionId) {
            Name = name;
            // Joins the name and section value with a bar, giving different strings for equal
            // names in different sections.
            Identifier = WebAppGroupIdentifier.New(name + "|" + sectionId.Value);
        }
    }
}
