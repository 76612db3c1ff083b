/*
 * Three fire modes; Single is the zero default value.
 */
namespace Zalteno.Core.Items;

public enum FireMode { Single, Burst, Auto }
