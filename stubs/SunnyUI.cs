// Stand-in for the SunnyUI control library, which no package registry here serves; FlaskAPIClient.cs imports the namespace and calls nothing in it.
namespace SunnyUI { }
