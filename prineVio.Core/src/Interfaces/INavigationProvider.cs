using System.Collections.Generic;

namespace prineVio.Core.Interfaces
{
    // Resolves a named section of the navigation to its NavItems.
    public interface INavigationProvider
    {
        /// <summary>
        /// GetNavItems calls this with "main"; implementations decide what an unknown section name
        /// returns.
        /// </summary>
        IReadOnlyList<NavItem> GetSection(string section);

        // The main data-path nav: always the 'main' section.
        IReadOnlyList<NavItem> GetNavItems() => GetSection("main");

        // The registered product modules' nav tiles. Default empty.
        IReadOnlyList<NavModule> GetModules() => System.Array.Empty<NavModule>();
    }
}
