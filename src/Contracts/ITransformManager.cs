/*
 * Manages transforms and their channels; SimLine.GenerateTransforms adds a transform, adds input
 * and output channels to it, then reads TransformList[0].
 */
using System;
using System.Collections.Generic;
using SolmeLix.Channels;
using SolmeLix.Transforms;

namespace SolmeLix.Contracts
{
    public interface ITransformManager
    {
        void AddTransform(Transform transform);
        void RemoveTransform(Transform transform);
        void AddInputChannel(Transform t, Channel channel);
        void AddOutputChannel(Transform t, Channel channel);
        List<Transform> TransformList { get; }
        IReadOnlyList<Guid> GetParentSensorGuids(Guid channelGuid);
    }
}
