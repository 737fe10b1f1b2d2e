/*
 * Classifies a space node as Directory, File or OtherFiles.
 */
namespace TalbeLio.Core.Space;

public enum SpaceNodeKind { Directory, File, OtherFiles }
