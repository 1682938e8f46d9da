#!/bin/sh
# The sample's startup program: prints its arguments and environment.
echo "sample: $* (SAMPLE_NAME=$SAMPLE_NAME)"
