/*
 * Empty placeholder type with only a parameterless constructor and no other members.
 */
using System.Windows;

namespace clishare
{
    internal class Translate
    {
        public Translate()
        {
        }

    }
}
