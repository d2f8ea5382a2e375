@echo IxsaTra example build %*
