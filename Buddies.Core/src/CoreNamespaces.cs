// 001's Organism classes repeat 012's and stay out of the build (README); the files that import
// their namespace keep doing so, so it stays declared.
namespace Buddies.Core.Organism { }
