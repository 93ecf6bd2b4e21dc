/*
 * Records output channels as nodes keyed by Guid, each storing its parent ids and a list of child
 * ids. The MapGuid overloads register a channel once and throw ChannelBindingException on a
 * repeat. They append the new id to the child list of any parent that is already registered, and a
 * parent registered later never has earlier children filled in. GetParents and GetChildren read a
 * node and throw for unknown ids. GetTopParent walks upward to parent ids that are not themselves
 * registered.
 */
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels;
using SolmeLix.Exceptions;

namespace SolmeLix.Configurations
{
    public class OutputConfig
    {
        /// <summary>
        /// Maps each registered channel id to its parent array and child list; arrays and lists
        /// passed in by callers are stored by reference.
        /// </summary>
        private Dictionary<System.Guid, (System.Guid[] parents, List<System.Guid> children)> mChannelNodes;

        public int NumChannels { get; set; }
        
        public OutputConfig()
        {
            mChannelNodes = new Dictionary<System.Guid, (System.Guid[] parents, List<System.Guid> children)>();
        }

        public void MapGuid(System.Guid channelId, System.Guid parent)
        {
            if (!mChannelNodes.ContainsKey(channelId))
            {
                // The child is linked only if the parent is already registered, and the Contains
                // check keeps it listed once.
                mChannelNodes.Add(channelId, (new[] {parent}, new List<System.Guid>()));
                if (mChannelNodes.ContainsKey(parent) && !mChannelNodes[parent].children.Contains(channelId))
                {
                    mChannelNodes[parent].children.Add(channelId);
                }
            }
            else
            {
                throw new ChannelBindingException(
                    "Error Generating I/O mapping for output, channel already added");
            }
        }

        public void MapGuid(System.Guid channelId, System.Guid[] parents)
        {
            if (!mChannelNodes.ContainsKey(channelId))
            {
                
                // A parent listed twice in the array still adds the child only once, thanks to the
                // Contains check.
                mChannelNodes.Add(channelId, (parents, new List<System.Guid>()));
                foreach (var parent in parents)
                {
                    if (mChannelNodes.ContainsKey(parent) && !mChannelNodes[parent].children.Contains(channelId))
                    {
                        mChannelNodes[parent].children.Add(channelId);
                    }
                }
            }
            else
            {
                throw new ChannelBindingException(
                    "Error Generating I/O mapping for output, channel already added");
            }
        }

        public void MapGuid(System.Guid channelId, System.Guid parent, List<System.Guid> children)
        {
            if (!mChannelNodes.ContainsKey(channelId))
            {
                // The caller's children list becomes this node's list, so later MapGuid calls that
                // name this channel as parent append to it.
                mChannelNodes.Add(channelId, (new[] {parent}, children));
                if (mChannelNodes.ContainsKey(parent) && !mChannelNodes[parent].children.Contains(channelId))
                {
                    mChannelNodes[parent].children.Add(channelId);
                }
            }
            else
            {
                throw new ChannelBindingException(
                    "Error Generating I/O mapping for output, channel already added");
            }
        }

        public void MapGuid(System.Guid channelId, System.Guid[] parents, List<System.Guid> children)
        {
            if (!mChannelNodes.ContainsKey(channelId))
            {
                mChannelNodes.Add(channelId, (parents, children));
                foreach (var parent in parents)
                {
                    if (mChannelNodes.ContainsKey(parent) && !mChannelNodes[parent].children.Contains(channelId))
                    {
                        mChannelNodes[parent].children.Add(channelId);
                    }
                }
            }
            else
            {
                throw new ChannelBindingException(
                    "Error Generating I/O mapping for output, channel already added");
            }
        }

        // get parent channel guid for specified channel
        internal System.Guid[] GetParents(System.Guid channelId)
        {
            if (mChannelNodes.ContainsKey(channelId))
            {
                // Returns the stored array itself rather than a copy.
                return mChannelNodes[channelId].parents;
            }
            throw new ChannelBindingException(
                "Error retrieving I/O mapping for output, channel id not registered");
        }

        // get child channel for specified channel
        internal System.Guid[] GetChildren(System.Guid channelId)
        {
            if (mChannelNodes.ContainsKey(channelId))
            {
                // ToArray returns a snapshot, so later child links do not change an array already
                // handed out.
                return mChannelNodes[channelId].children.ToArray();
            }
            throw new ChannelBindingException(
                "Error retrieving I/O mapping for output, channel id not registered");
        }

        public List<System.Guid> GetTopParent(System.Guid childId)
        {
            // A set merges top parents reached through several paths. For example, C with parents
            // A and B, both registered with the unregistered parent R, yields just R.
            var topParents = new HashSet<System.Guid>();
            foreach (var parentId in GetParents(childId))
            {
                // Registered parents are expanded recursively, while an unregistered id ends that
                // branch as a top parent.
                if (mChannelNodes.ContainsKey(parentId))
                {
                    GetTopParent(parentId).ForEach(topParent=>topParents.Add(topParent));
                }
                else
                {
                    topParents.Add(parentId);
                }
            }

            return topParents.ToList();
        }
    }
}
