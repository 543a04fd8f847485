/*
 * Holds a configuration template: its target container, units and descriptive texts. Also declares
 * the manager call that creates a template, either in its own container or in one passed in.
 */
using System.Collections.Generic;

namespace CALBEREL.Atlas.Template
{
    public class ATTemplateUnit
    {
    }

    public class ATTemplateUnitCollection : List<ATTemplateUnit>
    {
    }

    /// <summary>A configuration template in a template container.</summary>
    public class ATTemplate
    {
        /// <summary>
        /// Container and units are fixed at construction; name, category and description can be set
        /// afterwards.
        /// </summary>
        public ATTemplate(ATGuid a_container, ATTemplateUnitCollection a_units)
        {
            Container = a_container;
            Units = a_units;
        }

        public ATGuid Container { get; }
        public ATTemplateUnitCollection Units { get; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
    }

    public interface IATTemplateManager
    {
        ATGuid TemplateCreate(ATTemplate a_template);
        ATGuid TemplateCreate(ATTemplate a_template, ATGuid a_container);
    }
}
