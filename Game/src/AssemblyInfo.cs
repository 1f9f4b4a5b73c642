using System.Runtime.CompilerServices;

// The battle rules (spells, AI actions, the object tracker) are internal types; the test project
// reaches them through this.
[assembly: InternalsVisibleTo("Tests")]
