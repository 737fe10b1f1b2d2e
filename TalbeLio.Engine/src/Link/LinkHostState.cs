/*
 * Lists the six states a link host can be in.
 */
namespace TalbeLio.Engine.Link;

public enum LinkHostState { Stopped, Listening, Pairing, Exchanging, Completed, Failed }
