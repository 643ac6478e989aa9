{"permit": true}
