/*
 * Hands out descriptors that wrap the given instance in an AutoExpandableTypeDescriptor with its
 * default XML filter, ignoring objectType.
 */
using System;

namespace TestClientCore
{
    public class AutoExpandableTypeDescriptionProvider : System.ComponentModel.TypeDescriptionProvider
    {
        public override System.ComponentModel.ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        {
            return new AutoExpandableTypeDescriptor(instance);
        }
    }
}
