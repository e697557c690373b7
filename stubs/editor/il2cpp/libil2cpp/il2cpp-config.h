// Placeholder for a header of the AOT converter's runtime sources, copied into IDE projects.
