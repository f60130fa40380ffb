/*
 * Empty component class with no parameters, markup or behaviour.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Welrodex;
using Welrodex.Lib;

namespace Welrodex.Lib
{
    public class _Imports : ComponentBase
    {
    }
}
