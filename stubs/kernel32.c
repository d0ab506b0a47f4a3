/* Stand-in for the one Windows call AffordProjekte makes outside Windows: kernel32's SetErrorMode.
   There are no system error dialogs here, so it only keeps the mode and returns the previous one. */
static unsigned int mode;

unsigned int SetErrorMode(unsigned int value) {
  unsigned int previous = mode;
  mode = value;
  return previous;
}
