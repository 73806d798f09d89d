namespace RestaurantPosMAUI.Tests;
