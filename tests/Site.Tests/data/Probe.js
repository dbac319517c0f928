var probeLoaded = true;
