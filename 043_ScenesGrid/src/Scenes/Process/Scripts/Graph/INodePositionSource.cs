using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
	/// <summary>
	/// Where a node arrival is drawn when positions come from the server.
	/// </summary>
	public interface INodePositionSource
	{
		/// <summary>
		/// True when node positions come from the server.
		/// </summary>
		bool IsServerOwned { get; }

		/// <summary>
		/// Returns false when no position is known, and the out value is then default.
		/// </summary>
		bool TryGetArrivalPosition(NodeArrival arrival, out Vector3 localPosition);
	}

	/// <summary>
	/// Host operations required for switching topology transport.
	/// </summary>
	public interface IServerGridModeHost
	{
		/// <summary>
		/// The flag tells which transport the host is switching to.
		/// </summary>
		void TearDownFacilities(bool toServerOwned);
		void InstallServerPath();
		void UninstallServerPath();
		void RestartStateInference();
	}

	/// <summary>
	/// Resolves a span node id to a server entity id.
	/// </summary>
	public interface IServerNodeIdResolver
	{
		/// <summary>
		/// Maps a span node id to a server entity id.
		/// </summary>
		string Resolve(string spanNodeId);
	}
}
