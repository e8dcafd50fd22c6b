/*
 * Declares harness build modes, lay directions and the kinds of node.
 */
namespace ValmeLix.Models;

public enum HarnessBuildMode { Classic, Motorsport }

public enum LayDirection { Right, Left }

public enum NodeKind { Junction, Connector, Terminal, Splice, Accessory }
