// The load history: the program appends a his.push({...}) line for each loaded data file.
