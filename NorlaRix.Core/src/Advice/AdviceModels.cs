/*
 * Priority and category enums for advice, with priorities listed from High to Low.
 */
namespace NorlaRix.Core.Advice;

public enum AdvicePriority { High, Medium, Low }

public enum AdviceCategory { Security, Testing, Architecture, Maintainability, Foundations }
