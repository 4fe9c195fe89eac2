/*
 * The states a step can be in: to do, active, done or failed.
 */
namespace TorvoTor.Views.Controls;

public enum StepState { Todo, Active, Done, Failed }
