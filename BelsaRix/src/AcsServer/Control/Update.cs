/*
 * Declares an empty internal class with no members.
 */
using BelsaRix.Controllers;
using BelsaRix.AcsServer.Struct;

namespace BelsaRix.AcsServer.Control
{
    internal class Update
    {
    }
}
