namespace JalriNia.Utility { }
