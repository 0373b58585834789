/*
 * A list of tree nodes whose Add and Remove hide the inherited IList versions.
 */
using System.Collections;
using System.Collections.Generic;

namespace Contracts
{
    public interface ITreeNodeList:IList<IModelTreeNode>
    {
        new void Add(IModelTreeNode item);
        new bool Remove(IModelTreeNode item);
    }
}
