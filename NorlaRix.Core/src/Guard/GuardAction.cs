namespace NorlaRix.Core.Guard;

// What the guard did with a path it was asked about, from least to most intrusive.
public enum GuardAction { None, Suggest, Deny, Repeat }
