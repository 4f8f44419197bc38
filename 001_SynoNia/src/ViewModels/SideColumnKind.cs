/*
 * Three values name the side column kinds, with None the first.
 */
namespace SynoNia.ViewModels;

public enum SideColumnKind { None, Talkie, Discord }
