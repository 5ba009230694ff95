/*
 * Packs a board size and random seed into a 12-byte network struct.
 */
using System.Runtime.InteropServices;
using Fusion;
using UnityEngine;
 
[StructLayout(LayoutKind.Explicit, Size = 12)]
[NetworkStructWeavedAttribute(3)]
public struct CreateGameData : INetworkStruct
{
	[FieldOffset(0)]
	public Vector2 boardSize;
	[FieldOffset(8)]
	public int rngSeed;
}
